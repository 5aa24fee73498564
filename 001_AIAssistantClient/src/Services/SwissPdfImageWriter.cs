/*
 * Packs already-encoded JPEG pages into a minimal PDF 1.4 file, one 1280×720 pt page per image.
 * Build writes the catalog, the page tree and then three objects per page, recording each object's
 * byte offset as it goes. It finishes with a cross-reference table built from those offsets and a
 * trailer that points at the catalog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// PPT 导出成设计稿的 PDF 写出器。
    ///
    /// 每页就是一张整图铺满的 1280×720（16:9）JPEG，由调用方逐页渲染、压成 JPEG 后传进来——PDF 只做容器。
    /// </summary>
    public static class SwissPdfImageWriter
    {
        /// <summary>页面尺寸，单位 pt（1pt = 1/72 英寸）。1280×720 即 16:9。</summary>
        private const double PageW = 1280, PageH = 720;

        /// <summary>按页写 PDF。pages 每项是一页铺满整张图的 (JPEG 字节, 图宽, 图高)。</summary>
        public static byte[]? Build(IReadOnlyList<(byte[] JpegBytes, int Width, int Height)> pages)
        {
            // A null or empty page list produces null instead of a PDF with no pages.
            if (pages == null || pages.Count == 0) return null;

            using var ms = new MemoryStream();
            var offsets = new List<long>();

            var pageCount = pages.Count;
            // 对象编号：1 Catalog / 2 Pages，随后每页三个：Page / 内容流 / 图像。
            var objCount = 2 + pageCount * 3;
            // Offsets are pre-sized so that object n can be stored at index n-1 in any order. For
            // 2 pages that is 8 slots: pages are objects 3 and 6, content 4 and 7, images 5 and 8.
            for (var i = 0; i < objCount; i++) offsets.Add(0);

            long Pos() => ms.Position;
            void W(string s) { var b = Encoding.ASCII.GetBytes(s); ms.Write(b, 0, b.Length); }

            W("%PDF-1.4\n");
            // 第二行的注释只起一个作用：声明这是包含二进制内容的文件。
            var marker = Encoding.Latin1.GetBytes("%\xE2\xE3\xCF\xD3\n");
            ms.Write(marker, 0, marker.Length);

            // 页对象编号序列
            var pageObjNums = new List<int>();
            // Kids must list the page object numbers before those pages are written. For 3 pages
            // that gives 3, 6 and 9.
            for (var p = 0; p < pageCount; p++) pageObjNums.Add(3 + p * 3);

            offsets[0] = Pos();
            W("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");

            offsets[1] = Pos();
            var kids = new StringBuilder();
            foreach (var n in pageObjNums) kids.Append(n + " 0 R ");
            W($"2 0 obj\n<< /Type /Pages /Count {pageCount} /Kids [ {kids.ToString().Trim()} ] >>\nendobj\n");

            for (var p = 0; p < pageCount; p++)
            {
                var pageObj = 3 + p * 3;
                var contentObj = pageObj + 1;
                var imageObj = pageObj + 2;
                var (jpg, imgW, imgH) = pages[p];

                // 页对象
                offsets[pageObj - 1] = Pos();
                W($"{pageObj} 0 obj\n" +
                  $"<< /Type /Page /Parent 2 0 R " +
                  $"/MediaBox [0 0 {Fmt(PageW)} {Fmt(PageH)}] " +
                  $"/Resources << /XObject << /Im0 {imageObj} 0 R >> >> " +
                  $"/Contents {contentObj} 0 R >>\nendobj\n");

                // 内容流：把图像画满整页。
                var contentBody = $"q\n{Fmt(PageW)} 0 0 {Fmt(PageH)} 0 0 cm\n/Im0 Do\nQ\n";
                // The Length must count the ASCII bytes exactly. The cm matrix stretches the
                // image's unit square to 1280×720, so an image of any pixel size fills the page.
                var content = Encoding.ASCII.GetBytes(contentBody);
                offsets[contentObj - 1] = Pos();
                // Offsets are taken just before each "obj" line, because that is the position the
                // xref table records for the object.
                W($"{contentObj} 0 obj\n<< /Length {content.Length} >>\nstream\n");
                ms.Write(content, 0, content.Length);
                W("\nendstream\nendobj\n");

                // 图像对象：保留源 JPEG，DCT 直通，不重编码
                offsets[imageObj - 1] = Pos();
                // Width and Height are the caller's pixel sizes and are written as given. The JPEG
                // bytes are embedded unchanged under DCTDecode.
                W($"{imageObj} 0 obj\n" +
                  $"<< /Type /XObject /Subtype /Image " +
                  $"/Width {imgW} /Height {imgH} /ColorSpace /DeviceRGB /BitsPerComponent 8 " +
                  $"/Filter /DCTDecode /Length {jpg.Length} >>\nstream\n");
                ms.Write(jpg, 0, jpg.Length);
                W("\nendstream\nendobj\n");
            }

            // 交叉引用表
            var xrefPos = Pos();
            // The xref table needs one more entry than there are objects, because object 0 is the
            // mandatory free entry written next.
            var total = objCount + 1;
            W($"xref\n0 {total}\n");
            W("0000000000 65535 f \n");
            // Each entry is a 10-digit zero-padded byte offset, in object order. This relies on
            // offsets having been filled for every object above.
            foreach (var off in offsets)
                W(off.ToString().PadLeft(10, '0') + " 00000 n \n");
            W($"trailer\n<< /Size {total} /Root 1 0 R >>\nstartxref\n{xrefPos}\n%%EOF\n");

            return ms.ToArray();
        }

        /// <summary>格式化数值：定点、去尾零，固定用不变区域性，避免某些区域设置下产出逗号小数点，
        /// PDF 把逗号当分隔符就全乱了。</summary>
        private static string Fmt(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
