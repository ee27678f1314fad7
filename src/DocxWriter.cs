using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DropWheel
{
    /// <summary>A Word document of pictures, one paragraph each, on A4 with 1-inch margins.</summary>
    internal static class DocxWriter
    {
        const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        const string Xml = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n";
        // The room between the margins in EMU (635 a twip); a little height is left for the paragraph.
        const double MaxW = 9026 * 635.0, MaxH = 13800 * 635.0;
        // {0} picture number, {1} {2} its size in EMU.
        const string Picture = "<w:p><w:r><w:drawing><wp:inline><wp:extent cx=\"{1}\" cy=\"{2}\"/><wp:docPr id=\"{0}\" name=\"Picture {0}\"/>"
            + "<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic>"
            + "<pic:nvPicPr><pic:cNvPr id=\"{0}\" name=\"Picture {0}\"/><pic:cNvPicPr/></pic:nvPicPr>"
            + "<pic:blipFill><a:blip r:embed=\"rId{0}\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>"
            + "<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{1}\" cy=\"{2}\"/></a:xfrm><a:prstGeom prst=\"rect\"/></pic:spPr>"
            + "</pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p>";

        public static void FromImages(IList<string> images, string outPath)
        {
            // Built under a temporary name and moved into place only when complete, so a failure
            // never leaves half a document at outPath.
            var tmp = outPath + ".dwtmp";
            try
            {
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                using (var zip = new ZipWriter(fs))
                {
                    Add(zip, "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                        + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                        + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                        + "<Default Extension=\"png\" ContentType=\"image/png\"/><Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/>"
                        + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
                    Add(zip, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                        + "<Relationship Id=\"rId1\" Type=\"" + R + "/officeDocument\" Target=\"word/document.xml\"/></Relationships>");

                    var body = new StringBuilder();
                    var rels = new StringBuilder();
                    for (int i = 1; i <= images.Count; i++)
                    {
                        int w, h;
                        string ext;
                        var data = Load(images[i - 1], out w, out h, out ext);
                        zip.Add("word/media/image" + i + ext, data);
                        rels.Append("<Relationship Id=\"rId" + i + "\" Type=\"" + R + "/image\" Target=\"media/image" + i + ext + "\"/>");
                        // 9525 EMU a pixel is 96 dpi, the size it has on screen; larger pictures shrink to fit.
                        double k = Math.Min(1, Math.Min(MaxW / (w * 9525.0), MaxH / (h * 9525.0)));
                        body.AppendFormat(Picture, i, (long)(w * 9525 * k), (long)(h * 9525 * k));
                    }
                    Add(zip, "word/_rels/document.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                        + rels + "</Relationships>");
                    Add(zip, "word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:r=\"" + R + "\""
                        + " xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\""
                        + " xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">"
                        + "<w:body>" + body + "<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/><w:pgMar w:top=\"1440\" w:right=\"1440\" w:bottom=\"1440\""
                        + " w:left=\"1440\" w:header=\"708\" w:footer=\"708\" w:gutter=\"0\"/></w:sectPr></w:body></w:document>");
                }
                Out.MoveInto(tmp, outPath);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }

        private static void Add(ZipWriter zip, string name, string xml) { zip.Add(name, Encoding.UTF8.GetBytes(Xml + xml)); }

        // An upright JPEG goes in as it is. Anything else is turned upright and re-encoded: a
        // rotated photo as JPEG to stay small, the rest as PNG to keep transparency.
        private static byte[] Load(string path, out int w, out int h, out string ext)
        {
            var bytes = File.ReadAllBytes(path);
            var j = JpegInfo.Parse(bytes);
            ext = j != null ? ".jpeg" : ".png";
            if (j != null && j.Orientation == 1) { w = j.Width; h = j.Height; return bytes; }
            using (var b = ImageIO.LoadOriented(path))
            {
                w = b.Width; h = b.Height;
                return j != null ? ImageIO.EncodeJpeg(b, 92) : ImageIO.EncodePng(b);
            }
        }
    }
}
