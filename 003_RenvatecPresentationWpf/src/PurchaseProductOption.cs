/*
 * Turns a purchase product into the text of one selectable row: a plan name, a price in yuan, the
 * terms (validity days or major version) and one combined label.
 */
using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

/// <summary>Selectable purchase product row.</summary>
public sealed record PurchaseProductOption(PurchaseProduct Product)
{
    /// <summary>
    /// Any plan other than Monthly or Annual falls to the perpetual text.
    /// </summary>
    public string Name => Product.Plan switch
    {
        LicensePlan.Monthly => AppLanguageManager.Format("月付", "Monthly"),
        LicensePlan.Annual => AppLanguageManager.Format("年付", "Annual"),
        _ => AppLanguageManager.Format("永久买断", "Perpetual")
    };

    /// <summary>
    /// AmountFen counts hundredths of a yuan, and dividing by the decimal 100m keeps exact cents,
    /// so 9900 shows as ¥99.00.
    /// </summary>
    public string Price => $"¥{Product.AmountFen / 100m:0.00}";

    /// <summary>
    /// Perpetual products show the major version where other plans show ValidityDays.
    /// </summary>
    public string Details => Product.Plan == LicensePlan.Perpetual
        ? AppLanguageManager.Format("当前大版本 {0} 永久有效 · {1} 台电脑", "Perpetual for major version {0} · {1} PC", Product.MajorVersion, Product.MaxDevices)
        : AppLanguageManager.Format("{0} 天 · {1} 台电脑", "{0} days · {1} PC", Product.ValidityDays, Product.MaxDevices);

    public string Label => $"{Name} · {Price} · {Details}";
}
