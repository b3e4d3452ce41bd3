namespace Endurance.Utils;

public static class FloatExtensions
{
    // Truncated, not rounded, to that many decimals; through decimal, so that 0.29f stays 0.29.
    public static float Truncate(this float value, int digits)
    {
        decimal scale = (decimal)Math.Pow(10, digits);
        return (float)(Math.Truncate((decimal)value * scale) / scale);
    }
}
