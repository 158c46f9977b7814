// Stand-in for the ObraRen.AdMob API (the Godot AdMob plugin's C# API): the values its callbacks carry.
namespace ObraRen.AdMob.Api.Core
{
    public class AdError
    {
        public AdError(string message) => Message = message;
        public string Message { get; }
    }

    public class LoadAdError : AdError
    {
        public LoadAdError(string message) : base(message)
        {
        }
    }

    public class InitializationStatus
    {
    }

    public class RewardedItem
    {
    }
}
