namespace Shared.Utility;

public static class Randomizer
{
    /// <summary>
    /// Fisher–Yates shuffle in place. j ranges over 0..i inclusive, so every order is equally
    /// likely. Arrays of length 0 or 1 are left untouched.
    /// </summary>
    public static void Randomize<T>(T[] items)
    {
        Random rand = new();

        // For each spot in the array, pick
        // a random item to swap into that spot.
        for (int i = items.Length - 1; i > 0; i--)
        {
            int j = rand.Next(i + 1);
            var tmp = items[i];
            items[i] = items[j];
            items[j] = tmp;
        }
    }
}
