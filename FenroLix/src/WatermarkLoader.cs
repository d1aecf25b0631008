using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FenroLix
{
	class WatermarkLoader
	{
		// Watermark image loaded from BelsarixWatermark.cs, generated from BelsarixWatermark.png
		private static ImageSource m_Watermark;
		private static int m_Width;
		private static int m_Height;
		
		private static string MiscCodeDir
		{
			get { return Path.GetFullPath(@"..\..\..\..\FenroLix\Misc"); }
		}

		private static string PngPath
		{
			get { return Path.Combine(MiscCodeDir, "BelsarixWatermark.png"); }
		}
		
		private static string CsPath
		{
			get { return Path.Combine(MiscCodeDir, "BelsarixWatermark.cs"); }
		}
		
		public static Size GetWatermarkSize()
		{
			GetWatermarkImage();
			return new Size(m_Width, m_Height);
		}

		public static ImageSource GetWatermarkImage()
		{
			if (m_Watermark == null)
			{
				// Build the image from the generated watermark pixel data.
				m_Width = BelsarixWatermark.Width;
				m_Height = BelsarixWatermark.Height;
				byte[] data = BelsarixWatermark.Data;
				WriteableBitmap bmp = new WriteableBitmap(m_Width, m_Height, 96, 96, PixelFormats.Bgra32, null);
				bmp.WritePixels(new Int32Rect(0, 0, m_Width, m_Height), data, m_Width * 4, 0, 0);

				m_Watermark = bmp;
            }
			return m_Watermark;
		}

		private static void GenerateWatermarkCodeFile(BitmapImage bitmap, String path)
		{
			StringBuilder sb = new StringBuilder();
			int width = bitmap.PixelWidth;
			int height = bitmap.PixelHeight;
			sb.AppendLine("namespace FenroLix");
			sb.AppendLine("{");
			sb.AppendLine("\tclass BelsarixWatermark");
			sb.AppendLine("\t{");
			sb.AppendLine("\t\t// Generated file, do not edit by hand.");
			sb.AppendLine("\t\t// Compile and run editor with COMPILE_WATERMARK_IMAGE defined.");
			sb.Append("\t\tpublic static int Width = ").Append(width).AppendLine(";");
			sb.Append("\t\tpublic static int Height = ").Append(height).AppendLine(";");
			sb.AppendLine("\t\tpublic static byte[] Data =");
			sb.AppendLine("\t\t{");
			WriteableBitmap tmpBmp = new WriteableBitmap(bitmap);
			int numPixels = width * height;
			byte[] pixels = new byte[numPixels * 4];
			tmpBmp.CopyPixels(pixels, width * 4, 0);
			for (int i = 0; i < numPixels * 4; ++i)
			{
				if ((i & 63) == 0)
				{
					sb.Append("\t\t\t");
				}
				sb.Append("0x").Append(pixels[i].ToString("X2")).Append(",");
				if ((i & 63) == 63)
				{
					sb.AppendLine();
				}
			}
			sb.AppendLine();
			sb.AppendLine("\t\t};");
			sb.AppendLine("\t}");
			sb.AppendLine("}");
			File.WriteAllText(path, sb.ToString());
		}
	}
}
