namespace FenroLix
{
	class BelsarixWatermark
	{
		// Generated file, do not edit by hand.
		// Compile and run editor with COMPILE_WATERMARK_IMAGE defined.
		// Placeholder: BelsarixWatermark.png is not in the repository, so this is one transparent pixel.
		public static int Width = 1;
		public static int Height = 1;
		public static byte[] Data =
		{
			0x00,0x00,0x00,0x00,
		};
	}
}
