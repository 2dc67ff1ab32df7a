/*
 * JSON records for the purchase catalog and orders, each with a Validate method that throws
 * InvalidDataException when any field is out of range; the catalog validates every product, and an
 * order validates its embedded product after its own fields.
 */
using System.Text.Json.Serialization;
using Renvatec.Domain;

namespace Renvatec.Application;

/// <summary>
/// JsonRequired on the nullable ValidityDays means the property must appear in the JSON, though its
/// value may be null.
/// </summary>
public sealed record PurchaseProduct(
    string Id,
    string Name,
    string Product,
    int MajorVersion,
    LicensePlan Plan,
    long AmountFen,
    string Currency,
    [property: JsonRequired] int? ValidityDays,
    int MaxDevices,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? RefundPolicyVersion = null)
{
    /// <summary>
    /// Only paid plans are sold; a perpetual plan has no validity period and the others need one.
    /// </summary>
    public void Validate()
    {
        // Name is capped at 100 characters and Currency must be exactly three; for example, Plan
        // Monthly with ValidityDays null, or Perpetual with 30, is rejected.
        if (!PurchaseContract.IsIdentifier(Id) ||
            string.IsNullOrWhiteSpace(Name) || Name.Length > 100 ||
            string.IsNullOrWhiteSpace(Product) || MajorVersion <= 0 ||
            Plan is not (LicensePlan.Monthly or LicensePlan.Annual or LicensePlan.Perpetual) ||
            AmountFen <= 0 || Currency is not { Length: 3 } ||
            (Plan == LicensePlan.Perpetual ? ValidityDays is not null : ValidityDays is not > 0) ||
            MaxDevices < 1 ||
            RefundPolicyVersion is not (null or PurchaseContract.RefundPolicy80SevenDays))
        {
            throw new InvalidDataException("购买商品信息无效。");
        }
    }
}

public sealed record PurchaseCatalog(
    [property: JsonRequired] bool Enabled,
    [property: JsonRequired] IReadOnlyList<PurchaseProduct> Products)
{
    public void Validate()
    {
        // An empty product list passes; only null or more than 100 entries are rejected here.
        if (Products is null || Products.Count > 100)
        {
            throw new InvalidDataException("购买商品列表无效。");
        }

        foreach (var product in Products)
        {
            if (product is null) throw new InvalidDataException("购买商品为空。");
            product.Validate();
        }

        // Ids must be unique under case-sensitive ordinal comparison, checked only after every
        // product has passed its own validation.
        if (Products.Select(static product => product.Id)
                .Distinct(StringComparer.Ordinal)
                .Count() != Products.Count)
        {
            throw new InvalidDataException("购买商品编号重复。");
        }
    }
}

public sealed record PurchaseOrder(
    string Id,
    PurchaseProduct Product,
    string PaymentStatus,
    string DeliveryStatus,
    string ActivationStatus,
    string? TradeNo,
    string? LicenseId,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    [property: JsonRequired] Guid? RequestId = null,
    [property: JsonRequired] string? DeviceName = null,
    string? RefundRequestId = null,
    DateTimeOffset? ActivatedAtUtc = null,
    [property: JsonRequired] bool Checking = false)
{
    /// <summary>
    /// Checking keeps an order from counting as terminal or activatable, whatever its statuses.
    /// </summary>
    [JsonIgnore]
    public bool IsTerminal => !Checking && PaymentStatus is "closed" or "refunded";

    [JsonIgnore]
    public bool CanActivate =>
        !Checking &&
        PaymentStatus == "paid" &&
        DeliveryStatus == "issued";

    public void Validate()
    {
        // Nullable fields pass when null, because a null TradeNo length or ActivatedAtUtc
        // comparison yields false; RequestId may be null but not Guid.Empty, and an activated
        // order must also be issued with a valid LicenseId.
        if (!PurchaseContract.IsIdentifier(Id) ||
            Product is null ||
            PaymentStatus is not ("pending" or "paid" or "closed" or "refunding" or "refunded") ||
            DeliveryStatus is not ("none" or "issued") ||
            ActivationStatus is not ("unactivated" or "activated") ||
            CreatedAtUtc == default ||
            ExpiresAtUtc <= CreatedAtUtc ||
            (DeliveryStatus == "issued" && !PurchaseContract.IsIdentifier(LicenseId)) ||
            (ActivationStatus == "activated" && DeliveryStatus != "issued") ||
            TradeNo?.Length > 128 ||
            RequestId == Guid.Empty ||
            DeviceName?.Length > 200 ||
            RefundRequestId?.Length > 128 ||
            ActivatedAtUtc < CreatedAtUtc)
        {
            throw new InvalidDataException("购买订单响应无效。");
        }

        // Runs after the null check above, so Product is non-null here.
        Product.Validate();
    }
}
