namespace Welremex
{
    /// <summary>
    /// The simulation clock as the client sees it: the steady clock scaled by the simulation speed
    /// the server reached. ReachedSimSpeed is 1 (real time) until something sets another speed.
    /// </summary>
    public static class ServerTime
    {
        static double secondsAtSpeedChange;
        static double serverSecondsAtSpeedChange;
        static int reachedSimSpeed = 1;

        public static int ReachedSimSpeed
        {
            get => reachedSimSpeed;
            set
            {
                serverSecondsAtSpeedChange = SecondsSinceStart;
                secondsAtSpeedChange = Time.SecondsSinceStartDouble;
                reachedSimSpeed = value;
            }
        }

        public static double SecondsSinceStart => serverSecondsAtSpeedChange + (Time.SecondsSinceStartDouble - secondsAtSpeedChange) * reachedSimSpeed;
    }
}
