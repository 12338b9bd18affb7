using System.Runtime.InteropServices;
using System.Text;

namespace WELBETOR.UniversalInstaller.Core.Windows.Native;

/// <summary>
/// The few Windows Installer queries the detector and the legacy remover need, over msi.dll. A
/// failed call yields an empty list, false or null, so a probe never throws for a missing product.
/// Windows only: callers check OperatingSystem.IsWindows() first.
/// </summary>
internal static class MsiInterop
{
    private const uint ErrorSuccess = 0;
    private const uint ErrorMoreData = 234;
    private const int InstallStateDefault = 5;

    /// <summary>A product or upgrade code is a GUID in braces: 38 characters and the terminator.</summary>
    private const int GuidBufferLength = 39;

    public static IReadOnlyList<string> EnumerateRelatedProducts(string upgradeCode)
    {
        var products = new List<string>();
        // Enumeration stops at the first non-success code, which includes "no more items".
        for (uint index = 0; ; index++)
        {
            var buffer = new StringBuilder(GuidBufferLength);
            if (MsiEnumRelatedProducts(upgradeCode, 0, index, buffer) != ErrorSuccess)
            {
                return products;
            }

            products.Add(buffer.ToString());
        }
    }

    /// <summary>Only the fully installed state counts; advertised or broken products do not.</summary>
    public static bool IsProductInstalled(string productCode) =>
        MsiQueryProductState(productCode) == InstallStateDefault;

    /// <param name="property">An INSTALLPROPERTY name such as "VersionString" or "ProductName".</param>
    public static string? GetProductInfo(string productCode, string property)
    {
        uint length = 256;
        var buffer = new StringBuilder((int)length);
        var result = MsiGetProductInfo(productCode, property, buffer, ref length);
        if (result == ErrorMoreData)
        {
            // The first call reported the length without the terminator.
            length++;
            buffer = new StringBuilder((int)length);
            result = MsiGetProductInfo(productCode, property, buffer, ref length);
        }

        return result == ErrorSuccess ? buffer.ToString() : null;
    }

    [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiEnumRelatedProductsW")]
    private static extern uint MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint productIndex,
        StringBuilder productBuffer);

    [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiQueryProductStateW")]
    private static extern int MsiQueryProductState(string productCode);

    [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiGetProductInfoW")]
    private static extern uint MsiGetProductInfo(string productCode, string property, StringBuilder valueBuffer,
        ref uint valueBufferLength);
}
