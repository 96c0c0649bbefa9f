using System.Drawing;
using ZXing;
using ZXing.QrCode;

namespace Dorneno.QR
{
	/// <summary>
	/// QR codes (ZXing.Net), as they are printed on the PDF of a scan.
	/// </summary>
	public static class QRCode
	{
		/// <summary>Pixels of a side of a generated QR image.</summary>
		private const int QRSIZE = 200;

		/// <summary>A QR image of sText; null when the text can't be encoded.</summary>
		public static Bitmap GenerateQRCode(string sText)
		{
			if (string.IsNullOrEmpty(sText))
				return null;
			BarcodeWriter writer = new BarcodeWriter
			{
				Format = BarcodeFormat.QR_CODE,
				Options = new QrCodeEncodingOptions { Width = QRSIZE, Height = QRSIZE, Margin = 1 }
			};
			try
			{
				return writer.Write(sText);
			}
			catch (WriterException)
			{
				return null;
			}
		}
	}
}
