#pragma warning disable 1591

namespace valrevan.WebCam {
	[System.CodeDom.Compiler.GeneratedCodeAttribute ("Xamarin.Android.Build.Tasks", "13.2.0.99")]
	public partial class Resource {
		static Resource()
		{
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}

		// The app's own resources under Resources/ (drawable, id, layout, raw), numbered as aapt numbers them.
		public partial class Drawable
		{
			// aapt resource value: 0x7F070000
			public const int icon = 2131165184;
			
			private Drawable()
			{
			}
		}
		
		public partial class Id
		{
			// aapt resource value: 0x7F080000
			public const int toast_layout_root = 2131230720;
			
			// aapt resource value: 0x7F080001
			public const int toast_text = 2131230721;
			
			private Id()
			{
			}
		}
		
		public partial class Layout
		{
			// aapt resource value: 0x7F0B0000
			public const int mytoast = 2131427328;
			
			private Layout()
			{
			}
		}
		
		public partial class Raw
		{
			// aapt resource value: 0x7F0F0000
			public const int notify = 2131689472;
			
			// aapt resource value: 0x7F0F0001
			public const int shutter = 2131689473;
			
			private Raw()
			{
			}
		}
	}
}
