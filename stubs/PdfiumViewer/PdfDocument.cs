// Stand-in for PdfiumViewer (not served by NuGet): only what PrescriptionPdfPrint calls,
// rendering for real through the native PDFium (libpdfium.so from bblanchon.PDFium.Linux).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace PdfiumViewer
{
    /// <summary>
    /// Only ForPrinting is defined here, while PdfiumViewer's enum also has flags such as
    /// Annotations, Grayscale and CorrectFromDpi, so callers of this stub cannot pass them.
    /// </summary>
    public enum PdfRenderFlags
    {
        ForPrinting = 0x800
    }

    public sealed class PdfDocument : IDisposable
    {
        private IntPtr document;
        private readonly List<SizeF> pageSizes = new List<SizeF>();

        static PdfDocument()
        {
            FPDF_InitLibrary();
        }

        private PdfDocument(string path)
        {
            document = FPDF_LoadDocument(path, null);
            if (document == IntPtr.Zero)
            {
                throw new IOException("PDFium cannot load " + path + " (error " + FPDF_GetLastError() + ")");
            }
            int count = FPDF_GetPageCount(document);
            for (int i = 0; i < count; i++)
            {
                double width;
                double height;
                FPDF_GetPageSizeByIndex(document, i, out width, out height);
                pageSizes.Add(new SizeF((float)width, (float)height));
            }
        }

        public static PdfDocument Load(string path)
        {
            return new PdfDocument(path);
        }

        public int PageCount
        {
            get { return pageSizes.Count; }
        }

        public IList<SizeF> PageSizes
        {
            get { return pageSizes.AsReadOnly(); }
        }

        /// <summary>
        /// PDFium draws the page into a white bitmap the size of bounds, which is then drawn onto
        /// graphics in pixel units. dpiX and dpiY only set that bitmap's resolution.
        /// </summary>
        public void Render(int page, Graphics graphics, float dpiX, float dpiY, Rectangle bounds, PdfRenderFlags flags)
        {
            IntPtr pdfPage = FPDF_LoadPage(document, page);
            IntPtr bitmap = FPDFBitmap_Create(bounds.Width, bounds.Height, 1);
            try
            {
                FPDFBitmap_FillRect(bitmap, 0, 0, bounds.Width, bounds.Height, new UIntPtr(0xFFFFFFFF));
                FPDF_RenderPageBitmap(bitmap, pdfPage, 0, 0, bounds.Width, bounds.Height, 0, (int)flags);
                using (Bitmap image = new Bitmap(bounds.Width, bounds.Height, FPDFBitmap_GetStride(bitmap), PixelFormat.Format32bppArgb, FPDFBitmap_GetBuffer(bitmap)))
                {
                    image.SetResolution(dpiX, dpiY);
                    GraphicsUnit unit = graphics.PageUnit;
                    graphics.PageUnit = GraphicsUnit.Pixel;
                    graphics.DrawImage(image, bounds);
                    graphics.PageUnit = unit;
                }
            }
            finally
            {
                FPDFBitmap_Destroy(bitmap);
                FPDF_ClosePage(pdfPage);
            }
        }

        public void Dispose()
        {
            if (document != IntPtr.Zero)
            {
                FPDF_CloseDocument(document);
                document = IntPtr.Zero;
            }
        }

        [DllImport("pdfium")] private static extern void FPDF_InitLibrary();
        [DllImport("pdfium")] private static extern IntPtr FPDF_LoadDocument(string path, string password);
        [DllImport("pdfium")] private static extern UIntPtr FPDF_GetLastError();
        [DllImport("pdfium")] private static extern int FPDF_GetPageCount(IntPtr document);
        [DllImport("pdfium")] private static extern int FPDF_GetPageSizeByIndex(IntPtr document, int index, out double width, out double height);
        [DllImport("pdfium")] private static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
        [DllImport("pdfium")] private static extern void FPDF_ClosePage(IntPtr page);
        [DllImport("pdfium")] private static extern void FPDF_CloseDocument(IntPtr document);
        [DllImport("pdfium")] private static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
        [DllImport("pdfium")] private static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, UIntPtr color);
        [DllImport("pdfium")] private static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int x, int y, int width, int height, int rotate, int flags);
        [DllImport("pdfium")] private static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
        [DllImport("pdfium")] private static extern int FPDFBitmap_GetStride(IntPtr bitmap);
        [DllImport("pdfium")] private static extern void FPDFBitmap_Destroy(IntPtr bitmap);
    }
}
