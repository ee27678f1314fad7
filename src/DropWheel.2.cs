using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Drawing.Text;

namespace DropWheel
{
    /// <summary>
    /// Kind is the dropped file's category; Unknown comes first, so a default Kind value is
    /// Unknown.
    /// </summary>
    public enum Kind { Unknown, Image, Pdf, Word, Excel, PowerPoint }
    public enum Target { Pdf, Word, Png, Jpg, Compress, Merge }

    /// <summary>
    /// Idle is first, so a default WheelPhase value is Idle.
    /// </summary>
    public enum WheelPhase { Idle, Working, Done, Error }

    public enum CenterIcon { None, Drop, Close, Check, Error, Spinner }
}
