/*
 * Checks FileKinds.Usable, which keeps the dropped paths a target accepts and gives a reason when
 * none are left, and FileKinds.Describe, which builds the short caption for a drop.
 */
using Xunit;

namespace DropWheel.Tests
{
    public class FileKindsTests
    {
        [Fact]
        public void UsableKeepsWhatTheTargetTakesAndSaysWhyNothingFits()
        {
            string reason;
            // Here the .JPEG file is left out of a JPG conversion and the .PNG file kept, with
            // both extensions in capitals.
            Assert.Equal(new[] { "b.PNG" }, FileKinds.Usable(Target.Jpg, new[] { "a.JPEG", "b.PNG" }, out reason));
            Assert.Null(reason);
            // Each case gives its own reason: Merge with too few usable files, one unsuitable
            // file, or several unsuitable files.
            Assert.Empty(FileKinds.Usable(Target.Merge, new[] { "a.jpg", "b.zip" }, out reason));
            Assert.Equal("Needs 2+ files", reason);
            Assert.Empty(FileKinds.Usable(Target.Png, new[] { "a.png" }, out reason));
            Assert.Equal("Not for this file", reason);
            Assert.Empty(FileKinds.Usable(Target.Word, new[] { "a.docx", "b.zip" }, out reason));
            Assert.Equal("Not for these files", reason);
        }

        [Fact]
        public void DescribeSaysWhatTheDropWillMake()
        {
            Assert.Equal("2 images → PDF", FileKinds.Describe(Target.Pdf, new[] { "a.jpg", "b.png" }));
            Assert.Equal("Text → Word", FileKinds.Describe(Target.Word, new[] { "a.txt" }));
            Assert.Equal("Pages → PNG", FileKinds.Describe(Target.Png, new[] { "a.pdf" }));
            Assert.Equal("Shrink 2 files", FileKinds.Describe(Target.Compress, new[] { "a.pdf", "b.jpg" }));
        }
    }
}
