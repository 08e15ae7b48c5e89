/*
 * Domain failures carry a short machine-readable Code beside the message. Each sealed subclass
 * passes a fixed code to the base and builds its message from its arguments. It also keeps the raw
 * values as properties, so callers can inspect them without parsing the text.
 */
namespace LannoLin.Domain.Common;
public class DomainException : Exception
{
    public string Code { get; }
    public DomainException(string code, string message) : base(message) { Code = code; }
}
public sealed class UnbalancedJournalException : DomainException
{
    public decimal TotalDebits { get; }
    public decimal TotalCredits { get; }
    /// <summary>
    /// Amounts are shown to two decimals in the message only; the properties keep full precision.
    /// </summary>
    public UnbalancedJournalException(decimal totalDebits, decimal totalCredits)
        : base("ACC_UNBALANCED_JOURNAL", $"Journal entry is unbalanced. Total Debits ({totalDebits:N2}) != Total Credits ({totalCredits:N2}).")
    { TotalDebits = totalDebits; TotalCredits = totalCredits; }
}
public sealed class InsufficientStockException : DomainException
{
    public Guid ProductId { get; }
    public decimal RequestedQuantity { get; }
    public decimal AvailableQuantity { get; }
    /// <summary>
    /// productName appears only in the message; only the product id is kept as a property.
    /// </summary>
    public InsufficientStockException(Guid productId, string productName, decimal requested, decimal available)
        : base("INV_INSUFFICIENT_STOCK", $"Insufficient stock for '{productName}'. Requested: {requested}, Available: {available}.")
    { ProductId = productId; RequestedQuantity = requested; AvailableQuantity = available; }
}
public sealed class ExpiredBatchException : DomainException
{
    public string BatchNumber { get; }
    public DateOnly ExpiryDate { get; }
    public ExpiredBatchException(string batchNumber, DateOnly expiryDate)
        : base("INV_EXPIRED_BATCH", $"Batch '{batchNumber}' expired on {expiryDate:yyyy-MM-dd} and cannot be sold.")
    { BatchNumber = batchNumber; ExpiryDate = expiryDate; }
}
