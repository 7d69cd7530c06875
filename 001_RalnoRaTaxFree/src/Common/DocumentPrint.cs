/*
 * Prints PDFs to a receipt printer and provides helpers that add Verdana 8pt text, blank lines,
 * images, Code 128 barcodes and QR codes to an iTextSharp Document. PrintPDF sets the paper size
 * from the largest page of the loaded PDF and prints with zero margins. The base64 overload only
 * decodes the data and forwards it. The barcode helpers render through ZXing into a Bitmap, which
 * AddImage turns into PNG bytes for iTextSharp, so each image ends up scaled into the given box
 * and centred.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using MRZCodeParser;
using PdfiumViewer;
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using RalnoRa.Framework;
using RalnoRa.Utils;
using ZXing;

namespace RalnoRa.TaxFree.Common
{
    public static class DocumentPrint
    {
        /// <summary>
        /// Convert.FromBase64String throws FormatException on malformed input, before any printer
        /// is touched.
        /// </summary>
        public static void PrintPDF(string printerName, string base64data)
        {
            using (var ms = new MemoryStream(Convert.FromBase64String(base64data)))
            {
                PrintPDF(printerName, ms);
            }
        }

        public static void PrintPDF(string printerName, MemoryStream pdfStream)
        {
            var pSettings = new PrinterSettings()
            {
                Copies = 1
            };

            // A null or empty name leaves PrinterSettings on the system default printer.
            if (!string.IsNullOrEmpty(printerName))
            {
                pSettings.PrinterName = printerName;
            }

            using (var document = PdfiumViewer.PdfDocument.Load(pdfStream))
            {
                // Picks the page with the largest area so that no page is clipped; sizes are in
                // PDF points, 72 per inch.
                var customPaperSize = document.PageSizes.OrderByDescending(ps => ps.Height * ps.Width).FirstOrDefault();

                // PaperSize takes hundredths of an inch: a 226.77 x 566.93 point page gives 226.77
                // / 72 * 100 = 314.96, rounded up to Width 315, and 787.41, rounded up to Height
                // 788.
                pSettings.DefaultPageSettings.PaperSize = new PaperSize()
                {
                    PaperName = "POS 80mm roll",
                    Height = Convert.ToInt32(Math.Ceiling((Convert.ToDouble(customPaperSize.Height) / ITEXT_DPI) * 100d)),
                    Width = Convert.ToInt32(Math.Ceiling((Convert.ToDouble(customPaperSize.Width) / ITEXT_DPI) * 100d))
                };

                /*
				 * È importante definir-mos as margens, caso contrário as margens predefinidas adicionarão um espaço branco extra ao lado direito do PDF,
				 * reduzindo-o efetivamente.
				 */
                PageSettings pageSettings = new PageSettings(pSettings)
                {
                    Margins = new Margins(0, 0, 0, 0),
                    PaperSize = pSettings.DefaultPageSettings.PaperSize
                };

                using (var printDocument = document.CreatePrintDocument())
                {
                    printDocument.PrinterSettings = pSettings;
                    printDocument.DefaultPageSettings = pageSettings;
                    // StandardPrintController sends the job without the progress dialog that
                    // WinForms shows by default.
                    printDocument.PrintController = new StandardPrintController();
                    printDocument.Print();
                }
            }
        }

        /// <summary>
        /// PDF points per inch; PrintPDF divides page sizes by it to get inches.
        /// </summary>
        public const float ITEXT_DPI = 72f;

        public const float INCHES_TO_CENTIMITERS = 2.54f;
        public const float CENTIMETER_TO_INCHES = 0.39370078f;

        /// <summary>
        /// Shared by all the text helpers; the bold font is used only by CenteredTextBold.
        /// </summary>
        private static iTextSharp.text.Font verdanaBold = FontFactory.GetFont("Verdana", 8f, iTextSharp.text.Font.BOLD);
        private static iTextSharp.text.Font verdana = FontFactory.GetFont("Verdana", 8f, iTextSharp.text.Font.NORMAL);

        public static void AddImage(Document doc, Uri imageUri, float w, float h)
        {
            iTextSharp.text.Image jpg = iTextSharp.text.Image.GetInstance(imageUri);
            // ScaleToFit keeps the aspect ratio, so the image fits inside w by h points without
            // distortion.
            jpg.ScaleToFit(w, h);
            jpg.Alignment = iTextSharp.text.Image.ALIGN_MIDDLE;
            doc.Add(jpg);
        }

        public static void AddImage(Document doc, System.Drawing.Bitmap bitmap, float w, float h)
        {
            // The bitmap is handed over as PNG bytes.
            var png = new MemoryStream();
            bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            iTextSharp.text.Image jpg = iTextSharp.text.Image.GetInstance(png.ToArray());
            jpg.ScaleToFit(w, h);
            jpg.Alignment = iTextSharp.text.Image.ALIGN_MIDDLE;
            doc.Add(jpg);
        }

        /// <summary>
        /// Quebra a linha produzindo um efeito de enter.
        /// </summary>
        public static void BreakLine(Document doc)
        {
            // A single space gives the paragraph content, so it adds one line of height.
            doc.Add(new Paragraph(" "));
        }

        public static void AddParagraph(Document doc, string lineContent)
        {
            doc.Add(new Paragraph(lineContent, verdana));
        }

        public static void CenteredText(Document doc, string lineContent)
        {
            doc.Add(new Paragraph(lineContent, verdana) { Alignment = Element.ALIGN_CENTER });
        }

        public static void CenteredTextBold(Document doc, string lineContent)
        {
            doc.Add(new Paragraph(lineContent, verdanaBold) { Alignment = Element.ALIGN_CENTER });
        }

        public static void BarCode(Document doc, string QCText)
        {
            try
            {
                BarcodeWriter barWriter = new BarcodeWriter() { Format = BarcodeFormat.CODE_128 };
                // The ZXing bitmap is copied into a new Bitmap before embedding, and both are
                // disposed once AddImage has read the PNG bytes.
                using (System.Drawing.Bitmap bm = barWriter.Write(QCText))
                using (var newQrcode = new System.Drawing.Bitmap(bm))
                    AddImage(doc, newQrcode, 104f, 120f);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static void QRCode(Document doc, string QCText)
        {
            try
            {
                // Follows the same flow as BarCode; only the symbology differs, and the QR image
                // is fitted into the same 104 by 120 point box.
                BarcodeWriter barWriter = new BarcodeWriter() { Format = BarcodeFormat.QR_CODE };
                using (System.Drawing.Bitmap bm = barWriter.Write(QCText))
                using (var newQrcode = new System.Drawing.Bitmap(bm))
                    AddImage(doc, newQrcode, 104f, 120f);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
