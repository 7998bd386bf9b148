/*
 * Payment channels with fixed values; an unset value defaults to BankTransfer, zero.
 */
namespace GalriNex.Domain.Enums;

public enum PaymentMethod
{
    BankTransfer = 0,
    Mpesa = 1,
    Cash = 2,
    Cheque = 3
}
