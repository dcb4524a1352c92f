namespace Welremex
{
    public static class UserSavedVariables
    {
        /// <summary>
        /// Values of the saved torch quality setting, best first (as SettingsVideo.ETorchQuality).
        /// </summary>
        public static class TorchQualityOptions
        {
            public const int Ultra = 0;
            public const int High = 1;
            public const int Middle = 2;
            public const int Performance = 3;
        }
    }
}
