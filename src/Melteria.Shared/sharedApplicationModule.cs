/*
 * Declares the shared library's ABP module, which configures nothing of its own.
 */
using Volo.Abp.Modularity;

namespace Melteria.Shared;

public class sharedApplicationModule : AbpModule;
