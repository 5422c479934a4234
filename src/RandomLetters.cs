/*
 * Builds a string of random uppercase letters of the given length, locking the shared Random for
 * each draw because Random isn't thread-safe.
 */
using System;

public class RandomLetters
{
    private static Random random = new Random();

    public static string GenerateRandomLetters(int length)
    {
        char[] letters = new char[length];
        for (int i = 0; i < length; i++)
        {
            lock (random)
            {
                letters[i] = "ABCDEFGHIJKLMNOPQRSTUVWXYZ"[random.Next("ABCDEFGHIJKLMNOPQRSTUVWXYZ".Length)];
            }
        }
        return new string(letters);
    }
}
