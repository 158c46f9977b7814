// Stand-in for what Godot's C# source generator adds to the AdMob plugin's MockRewardedAdPlugin
// (003_SelmezaNative/src/ObraRen/AdMob/Core): the names of its [Signal] delegates.
using Godot;

namespace ObraRen.AdMob.Core
{
    public partial class MockRewardedAdPlugin
    {
        public new class SignalName : Node.SignalName
        {
            public static readonly StringName on_rewarded_ad_clicked = "on_rewarded_ad_clicked";
            public static readonly StringName on_rewarded_ad_dismissed_full_screen_content = "on_rewarded_ad_dismissed_full_screen_content";
            public static readonly StringName on_rewarded_ad_failed_to_show_full_screen_content = "on_rewarded_ad_failed_to_show_full_screen_content";
            public static readonly StringName on_rewarded_ad_impression = "on_rewarded_ad_impression";
            public static readonly StringName on_rewarded_ad_showed_full_screen_content = "on_rewarded_ad_showed_full_screen_content";
            public static readonly StringName on_rewarded_ad_loaded = "on_rewarded_ad_loaded";
            public static readonly StringName on_rewarded_ad_failed_to_load = "on_rewarded_ad_failed_to_load";
            public static readonly StringName on_rewarded_ad_paid = "on_rewarded_ad_paid";
            public static readonly StringName on_rewarded_ad_user_earned_reward = "on_rewarded_ad_user_earned_reward";
        }
    }
}
