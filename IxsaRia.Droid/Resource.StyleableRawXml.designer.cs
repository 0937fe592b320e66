#pragma warning disable 1591

namespace IxsaRia.Droid {
	
	
	/// <summary>
	///  Class containing all the different resource classes
	/// </summary>
	public partial class Resource {
		
		public partial class Styleable {
			
			private Styleable() {
			}
		}
		
		public class Raw {
			
			public const int buzzer1 = 2131755008;
			public const int buzzer2 = 2131755009;
			public const int buzzer3 = 2131755010;
			public const int buzzer4 = 2131755011;
			public const int buzzer5 = 2131755012;
			public const int buzzer6 = 2131755013;
			public const int buzzer7 = 2131755014;
			public const int buzzer8 = 2131755015;
		}
		
		public class Xml {
			
			public const int image_share_filepaths = 2131820544;
			
			public const int standalone_badge = 2131820545;
			
			public const int standalone_badge_gravity_bottom_end = 2131820546;
			
			public const int standalone_badge_gravity_bottom_start = 2131820547;
			
			public const int standalone_badge_gravity_top_start = 2131820548;
			
			public const int standalone_badge_offset = 2131820549;
			
			public const int xamarin_essentials_fileprovider_file_paths = 2131820550;
			
			static Xml() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Xml() {
			}
		}
	}
}
#pragma warning restore 1591
