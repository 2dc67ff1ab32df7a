/*
 * Locally persisted state of one purchase request. It holds a random credential, the chosen
 * product and the device binding, plus the server order id once known. Validate rejects any schema
 * version other than 1 and any malformed field.
 */
using System.Text.Json.Serialization;
using Renvatec.Domain;

namespace Renvatec.Application;

public sealed record PendingPurchase(
    int SchemaVersion,
    Guid RequestId,
    string Credential,
    PurchaseProduct Product,
    string DeviceName,
    string DeviceBindingHash,
    string? OrderId = null)
{
    /// <summary>
    /// Derived from Product, so it is left out of the JSON output.
    /// </summary>
    [JsonIgnore]
    public LicensePlan ExpectedPlan => Product.Plan;

    public void Validate()
    {
        if (SchemaVersion != 1 ||
            RequestId == Guid.Empty ||
            !PurchaseContract.IsCredential(Credential) ||
            Product is null ||
            string.IsNullOrWhiteSpace(DeviceName) ||
            DeviceName.Length > 200 ||
            string.IsNullOrWhiteSpace(DeviceBindingHash) ||
            DeviceBindingHash.Length > 256 ||
            OrderId is not null && !PurchaseContract.IsIdentifier(OrderId))
        {
            throw new InvalidDataException("本地待完成订单信息无效，不能安全创建新订单。");
        }

        Product.Validate();
    }

    public override string ToString() =>
        $"Pending purchase {RequestId}: {OrderId ?? "creation pending"}, {Product?.Id}";
}
