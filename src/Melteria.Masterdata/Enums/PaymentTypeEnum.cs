/*
 * Payment types of a provider, stored by EF Core as these integers.
 */
namespace Melteria.Masterdata.Enums;

public enum PaymentTypeEnum
{
    Cash = 0,
    Credit = 1
}
