/// <summary>
/// Holds a new world's name and difficulty bytes, and hands out random seeds.
/// </summary>
public class WorldGenerationSettings
{
    public static int GetSeed()
    {
        return Welremex.Random.Next(0, int.MaxValue);
    }

    public string Name;

    public byte DayDifficulty;
    public byte NightDifficulty = 2;
}
