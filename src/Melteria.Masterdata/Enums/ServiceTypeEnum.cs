/*
 * Service types, stored by EF Core as these integers.
 */
namespace Melteria.Masterdata.Enums;

public enum ServiceTypeEnum
{
    Examination = 0,
    Procedure = 1,
    Package = 2
}
