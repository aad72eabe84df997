/*
 * Init-only models for wallet, checkout, sales-funnel, order, payment, installment, popup and
 * payment-method data. Collection properties start as empty arrays and some nested objects as new
 * instances, so unassigned values read as empty rather than null unless the type is nullable.
 * Computed properties turn status, type or kind strings into flags, matching exactly except where
 * OrdinalIgnoreCase is used. The page types share CurrentPage, LastPage and Total.
 */
using System.Text.Json.Serialization;

namespace GarnoNor.Core.Models;

public sealed class WalletResponse
{
    public long Balance { get; init; }
    /// <summary>
    /// Starts as an empty page, so Transactions is non-null unless null is assigned.
    /// </summary>
    public WalletTransactionPage Transactions { get; init; } = new();
}

public sealed class WalletTransactionPage
{
    public IReadOnlyList<WalletTransactionItem> Data { get; init; } = Array.Empty<WalletTransactionItem>();
    public int CurrentPage { get; init; }
    public int LastPage { get; init; }
    public int Total { get; init; }
}

public sealed class WalletTransactionItem
{
    public long Id { get; init; }
    public string Type { get; init; } = string.Empty;
    public long Amount { get; init; }
    public string Description { get; init; } = string.Empty;
    public long BalanceAfter { get; init; }
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// Exact, case-sensitive match: any other Type, including "Credit", is not a credit.
    /// </summary>
    public bool IsCredit => Type == "credit";
}

public sealed class WalletTopUpResponse
{
    public bool Ok { get; init; }
    public string? PaymentUrl { get; init; }
    public string? Message { get; init; }
}

public sealed class CheckoutQuote
{
    public long? DiscountCodeId { get; init; }
    public string? Code { get; init; }
    public long Amount { get; init; }
    public long DiscountAmount { get; init; }
    public long PayableAmount { get; init; }
    public long WalletBalance { get; init; }
    public long WalletAppliedAmount { get; init; }
    public long GatewayPayableAmount { get; init; }
    /// <summary>
    /// Plural lists kept alongside the single DiscountCodeId and Code; both forms are stored as
    /// given and the lists default to empty.
    /// </summary>
    public IReadOnlyList<long> DiscountCodeIds { get; init; } = Array.Empty<long>();
    public IReadOnlyList<string> Codes { get; init; } = Array.Empty<string>();
}

public sealed class SalesFunnelOffersResponse
{
    public IReadOnlyList<SalesFunnelOffer> Offers { get; init; } = Array.Empty<SalesFunnelOffer>();
    public SupportServiceOffer? SupportService { get; init; }
}

public sealed class SupportServiceOffer
{
    public long Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string? Description { get; init; }
    public long Price { get; init; }
    /// <summary>
    /// 60 days when no value is assigned.
    /// </summary>
    public int DurationDays { get; init; } = 60;
    public string? ContactPerson { get; init; }
    public string? ContactMethod { get; init; }
    public string? BadgeText { get; init; }
}

public sealed class SalesFunnelOffer
{
    public long Id { get; init; }
    public string Headline { get; init; } = string.Empty;
    public string? Description { get; init; }
    /// <summary>
    /// Non-empty default label used when none is assigned.
    /// </summary>
    public string CtaLabel { get; init; } = "افزودن به خرید";
    public int DiscountPercent { get; init; }
    public long RegularAmount { get; init; }
    public long DiscountAmount { get; init; }
    public long PayableAmount { get; init; }
    /// <summary>
    /// Defaults to an empty course rather than null when not assigned.
    /// </summary>
    public SalesFunnelCourse Course { get; init; } = new();
}

public sealed class SalesFunnelCourse
{
    public long Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string? ShortDescription { get; init; }
    public string? CoverUrl { get; init; }
}

public sealed class CreateOrderResponse
{
    /// <summary>
    /// Reads the JSON key "order"; it starts as a new empty OrderItem, but the type is nullable, so
    /// a JSON null leaves it null.
    /// </summary>
    [JsonPropertyName("order")]
    public OrderItem? OrderData { get; init; } = new();

    public string? InstallmentTerms { get; init; }
}

public sealed class PaymentResponse
{
    public bool Ok { get; init; }
    public string? PaymentUrl { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Payment and WalletPayment are separate nullable records; check each before use.
    /// </summary>
    public PaymentItem? Payment { get; init; }
    public PaymentItem? WalletPayment { get; init; }
    public long WalletAppliedAmount { get; init; }
    public long GatewayPayableAmount { get; init; }
    public long WalletBalance { get; init; }
}

public sealed class OrderPage
{
    public IReadOnlyList<OrderItem> Data { get; init; } = Array.Empty<OrderItem>();
    public int CurrentPage { get; init; }
    public int LastPage { get; init; }
    public int Total { get; init; }
}

public sealed class OrderItem
{
    public long Id { get; init; }
    public string Status { get; init; } = string.Empty;
    public long Amount { get; init; }
    public long DiscountAmount { get; init; }
    public long PayableAmount { get; init; }
    public string PaymentType { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to "course" when not assigned.
    /// </summary>
    public string PurchaseKind { get; init; } = "course";
    public DateTimeOffset CreatedAt { get; init; }
    public CourseSummary? Course { get; init; }
    public CategorySummary? Section { get; init; }
    public IReadOnlyList<PaymentItem> Payments { get; init; } = Array.Empty<PaymentItem>();
    public IReadOnlyList<SalesFunnelOrderLine> SalesFunnelItems { get; init; } = Array.Empty<SalesFunnelOrderLine>();
    public InstallmentPlanItem? InstallmentPlan { get; init; }

    /// <summary>
    /// True when at least one sales-funnel line is present; with the default empty array this is
    /// false.
    /// </summary>
    public bool HasSalesFunnelItems => SalesFunnelItems.Count > 0;
}

public sealed class SalesFunnelOrderLine
{
    public long Id { get; init; }
    public long RegularAmount { get; init; }
    public int DiscountPercent { get; init; }
    public long DiscountAmount { get; init; }
    public long PayableAmount { get; init; }
    public CourseSummary? Course { get; init; }
}

public sealed class PaymentItem
{
    public long Id { get; init; }
    public string Gateway { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public long Amount { get; init; }
    public string? TrackId { get; init; }
    public string? RefNumber { get; init; }
    public DateTimeOffset? VerifiedAt { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}

public sealed class InstallmentPlanPage
{
    public IReadOnlyList<InstallmentPlanItem> Data { get; init; } = Array.Empty<InstallmentPlanItem>();
    public int CurrentPage { get; init; }
    public int LastPage { get; init; }
    public int Total { get; init; }
}

public sealed class InstallmentPlanItem
{
    public long Id { get; init; }
    public long OrderId { get; init; }
    public string Status { get; init; } = string.Empty;
    public long TotalAmount { get; init; }
    public int AccessPercent { get; init; }
    public CourseSummary? Course { get; init; }
    /// <summary>
    /// OrderItem in turn holds an InstallmentPlan, so the two types can nest each other; both links
    /// are nullable.
    /// </summary>
    public OrderItem? Order { get; init; }
    public IReadOnlyList<InstallmentItem> Installments { get; init; } = Array.Empty<InstallmentItem>();
}

public sealed class InstallmentItem
{
    public long Id { get; init; }
    public int Number { get; init; }
    public long Amount { get; init; }
    public string Status { get; init; } = string.Empty;
    public string? DueAtJalali { get; init; }
    public string? PaidAtJalali { get; init; }

    /// <summary>
    /// Only installments after the first, in "pending" or "overdue" status and with a due date, are
    /// payable. For example, Number 2, Status "overdue" and a due date gives true, while Number 1
    /// or Status "paid" gives false. The status match is case-sensitive.
    /// </summary>
    public bool IsPayable => (Status == "pending" || Status == "overdue") && Number > 1 && !string.IsNullOrWhiteSpace(DueAtJalali);
}

public sealed class PopupEnvelope
{
    public IReadOnlyList<AppPopup> Data { get; init; } = Array.Empty<AppPopup>();
}

public sealed class AppPopup
{
    public long Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string? Body { get; init; }
    public string? MediaType { get; init; }
    public string? MediaUrl { get; init; }
    public string ActionType { get; init; } = "none";
    public string? CtaLabel { get; init; }
    public string? ActionValue { get; init; }
    public string? TargetCourseTitle { get; init; }
    /// <summary>
    /// Maps the key is_dismissible; when it is absent the flag stays false.
    /// </summary>
    [JsonPropertyName("is_dismissible")]
    public bool IsDismissible { get; init; }

    /// <summary>
    /// Image and video each need a case-insensitive MediaType match plus a non-blank URL. Unlike
    /// UserMessage.IsImage, a missing or unknown type is neither.
    /// </summary>
    public bool IsImage => string.Equals(MediaType, "image", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(MediaUrl);
    public bool IsVideo => string.Equals(MediaType, "video", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(MediaUrl);
    /// <summary>
    /// Same rule as UserMessage.HasAction: case-sensitive "none" check plus a non-blank
    /// ActionValue.
    /// </summary>
    public bool HasAction => ActionType != "none" && !string.IsNullOrWhiteSpace(ActionValue);
}

public sealed class PaymentMethod
{
    public string Key { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string? Description { get; init; }
    /// <summary>
    /// Defaults to "online"; IsInstallment compares Kind ignoring case, so "Installment" also
    /// qualifies.
    /// </summary>
    public string Kind { get; init; } = "online";
    /// <summary>
    /// Mapped from the key payment_method and held apart from Key.
    /// </summary>
    [JsonPropertyName("payment_method")]
    public string PaymentMethodKey { get; init; } = string.Empty;
    public string? Icon { get; init; }

    public bool IsInstallment => string.Equals(Kind, "installment", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Falls back to Key when PaymentMethodKey is blank: Key "card" with PaymentMethodKey "" gives
    /// "card", while PaymentMethodKey "gw" gives "gw".
    /// </summary>
    public string EffectivePaymentMethod => string.IsNullOrWhiteSpace(PaymentMethodKey) ? Key : PaymentMethodKey;

    /// <summary>
    /// Returns Title whenever the object is converted to text, for example when shown as an item in
    /// a list.
    /// </summary>
    public override string ToString() => Title;
}
