namespace WELBETOR.UniversalInstaller.ViewModels;
/// <summary>The application's default catalog URL and the public key used to verify the signed catalog.</summary>
internal static class EmbeddedCatalogKey
{
    /// <summary>The application's default catalog URL.</summary>
    public const string DefaultCatalogUrl = "https://downloads.vendor.example/catalog/stable.json";

    /// <summary>
    /// RSA public key as XML (modulus and exponent) used to verify the catalog signature. Changing
    /// it makes catalogs signed with the matching private key fail verification.
    /// </summary>
    public const string PublicKeyXml = "<RSAKeyValue><Modulus>tceosYKpVflps0jqVplRsEbM5TWzM7ienYxF59axjsC0JukaW0yng2D0mC3GdTeoDw6OtlpUrU8yhnZAx3suCPPVhtLyr9DLV1XH6gAOwHyqewOpB5HtJZFoWOcLGhRoz0mDdRstOFh+EnwxSWgkNUGBCv+pHx0v+l/Zesgcw1sgN01VXvGCy5ESeTGoinrW9vin08qMK7rtx1lPO8js2szqXTXqxF84coTEdTj8my2AdRU9N06FGmEuCvz2QdKuayR/aUBhOuVAHMm4AxU2kll7nAifHZVnYrQPVLmrXft7XYYZSMUSFREJvYL+oNiQwLpqNTW9HD6v+trAoh1P0sHgzN9K0Tfc2CsbPUdJS+5bQCxUgjU2CefDmi2G10XSt5GZn2Vgu6XeXjGxxCWOSfejTzJm8BVzwmlOsI6NtjZFzliZ9Hd4AnKJqCH3NcOVvg77uxKpsGsJynEOpBFP5+yGYo/pDOQHNKCUdf7+6PpQPV6RI1Z444wGHriUhFCl</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
