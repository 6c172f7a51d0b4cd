/*
 * Pulls out the image drawn in a named signature field's normal appearance. The field's AP
 * dictionary gives its N stream, which is run through iTextSharp's content parser with
 * MyImageRenderListener. The listener overwrites its image on each call, so the last image drawn
 * is returned, or null if none is drawn.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;

namespace PdfSealCtrl
{
    class XyzmoSignatureDataExtractor
    {

        public PdfReader reader;
        public XyzmoSignatureDataExtractor(PdfReader reader)
        {
            this.reader = reader;

        }


        public PdfImageObject extractImage(string signatureName)
        {
            MyImageRenderListener listener = new MyImageRenderListener();

            // GetMerged(0) takes the first widget's dictionary merged with the field's.
            PdfDictionary fieldDictionary = reader.AcroFields.GetFieldItem(signatureName).GetMerged(0);
            PdfDictionary appearanceDictionary = fieldDictionary.GetAsDict(PdfName.Ap);

            PdfStream stream = appearanceDictionary.GetAsStream(PdfName.N);
            PdfDictionary resources = stream.GetAsDict(PdfName.Resources);

            PdfContentStreamProcessor processor = new PdfContentStreamProcessor(listener);
            // The stream's own resources are passed so that image names in its content resolve.
            processor.ProcessContent(ContentByteUtils.GetContentBytesFromContentObject(stream), resources);

            return listener.image;
        }

    }

    class MyImageRenderListener : IRenderListener
    {
        public PdfImageObject image;

        public void BeginTextBlock()
        {
        }

        public void EndTextBlock()
        {
        }

        public void RenderImage(ImageRenderInfo renderInfo)
        {
            try
            {
                image = renderInfo.GetImage();
            }
            catch (System.Exception e)
            {
                throw new System.Exception("Failure retrieving image", e);
            }
        }

        public void RenderText(TextRenderInfo renderInfo)
        {
        }
    }
}
