// Stand-in for the PdfiumViewer library (see README): pages measured and rendered with the PDFium
// natives of the bblanchon.PDFium.Linux package.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;

namespace PdfiumViewer
{
    public class PdfDocument : IDisposable
    {
        static PdfDocument() => Native.FPDF_InitLibrary();

        IntPtr memory, document;

        PdfDocument(byte[] bytes)
        {
            // PDFium reads the bytes until the document is closed, so they are kept unmanaged.
            memory = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, memory, bytes.Length);
            document = Native.FPDF_LoadMemDocument(memory, bytes.Length, null);
            if (document == IntPtr.Zero)
            {
                Marshal.FreeHGlobal(memory);
                // PDF bytes that PDFium cannot load give an IOException in this stub, unlike
                // PdfiumViewer, which throws its own PdfException.
                throw new IOException("O PDF não pode ser lido.");
            }
            var sizes = new List<SizeF>();
            for (var i = 0; i < Native.FPDF_GetPageCount(document); i++)
            {
                Native.FPDF_GetPageSizeByIndex(document, i, out var width, out var height);
                sizes.Add(new SizeF((float)width, (float)height));
            }
            PageSizes = sizes;
        }

        public static PdfDocument Load(Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return new PdfDocument(copy.ToArray());
            }
        }

        /// <summary>Page sizes in points.</summary>
        public IList<SizeF> PageSizes { get; }

        public PrintDocument CreatePrintDocument() => new PdfPrintDocument(this);

        /// <summary>Renders a page into a bitmap at the given resolution.</summary>
        Bitmap Render(int page, int dpi)
        {
            var size = PageSizes[page];
            var bitmap = new Bitmap((int)Math.Ceiling(size.Width * dpi / 72f), (int)Math.Ceiling(size.Height * dpi / 72f), PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            var pdfPage = Native.FPDF_LoadPage(document, page);
            var pdfBitmap = Native.FPDFBitmap_CreateEx(bitmap.Width, bitmap.Height, 4, data.Scan0, data.Stride);
            Native.FPDFBitmap_FillRect(pdfBitmap, 0, 0, bitmap.Width, bitmap.Height, 0xFFFFFFFF);
            Native.FPDF_RenderPageBitmap(pdfBitmap, pdfPage, 0, 0, bitmap.Width, bitmap.Height, 0, 0x801);
            Native.FPDFBitmap_Destroy(pdfBitmap);
            Native.FPDF_ClosePage(pdfPage);
            bitmap.UnlockBits(data);
            return bitmap;
        }

        public void Dispose()
        {
            if (document == IntPtr.Zero) return;
            Native.FPDF_CloseDocument(document);
            Marshal.FreeHGlobal(memory);
            document = IntPtr.Zero;
        }

        class PdfPrintDocument : PrintDocument
        {
            readonly PdfDocument pdf;
            int page;

            public PdfPrintDocument(PdfDocument pdf) { this.pdf = pdf; }

            protected override void OnBeginPrint(PrintEventArgs e) => page = 0;

            /// <summary>
            /// Each page is drawn at its own size in points from the sheet's top left corner, with
            /// no scaling to the printable area, unlike PdfiumViewer's print document, which fits
            /// the page to the sheet according to its print mode.
            /// </summary>
            protected override void OnPrintPage(PrintPageEventArgs e)
            {
                // The printer's graphics measure in hundredths of an inch.
                var size = pdf.PageSizes[page];
                using (var bitmap = pdf.Render(page, 200))
                    e.Graphics.DrawImage(bitmap, 0, 0, size.Width * 100f / 72f, size.Height * 100f / 72f);
                e.HasMorePages = ++page < pdf.PageSizes.Count;
            }
        }

        static class Native
        {
            [DllImport("pdfium")] public static extern void FPDF_InitLibrary();
            [DllImport("pdfium")] public static extern IntPtr FPDF_LoadMemDocument(IntPtr data, int size, string password);
            [DllImport("pdfium")] public static extern void FPDF_CloseDocument(IntPtr document);
            [DllImport("pdfium")] public static extern int FPDF_GetPageCount(IntPtr document);
            [DllImport("pdfium")] public static extern int FPDF_GetPageSizeByIndex(IntPtr document, int index, out double width, out double height);
            [DllImport("pdfium")] public static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
            [DllImport("pdfium")] public static extern void FPDF_ClosePage(IntPtr page);
            [DllImport("pdfium")] public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr buffer, int stride);
            [DllImport("pdfium")] public static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
            [DllImport("pdfium")] public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
            [DllImport("pdfium")] public static extern void FPDFBitmap_Destroy(IntPtr bitmap);
        }
    }
}
