#pragma warning disable 1591

namespace valrevan.WebCam {
	
	
	/// <summary>
	/// Fonctionne avec <see cref="global::Android.Runtime.ResourceIdManager" />  - Re-compilé après chaque génération !
	/// <para>Ce fichier a été automatiquement généré par le plugin MSBuild Resource IDE Xamarin.Android.Resource.Designer </para>
	/// </summary>
	public partial class Resource {
		
		public partial class Style {
			
			static Style() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
		}
	}
}
#pragma warning restore 1591
