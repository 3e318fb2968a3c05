/*
 * An ABP module with no dependencies or configuration of its own.
 */
using Volo.Abp.Modularity;

namespace Melteria.Masterdata;

public class MasterdataApplicationModule : AbpModule;
