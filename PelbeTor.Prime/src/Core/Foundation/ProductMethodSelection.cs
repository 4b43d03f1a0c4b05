namespace PelbeTor.Prime;

/// <summary>Imported statically by PrimeQuality.cs; it holds no member that the code uses.</summary>
public static class ProductMethodSelection
{
}
