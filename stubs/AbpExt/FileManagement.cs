// Stand-in for AbpExt.FileManagement: the module only (nothing here calls the library).
using Volo.Abp.Modularity;

namespace AbpExt.FileManagement
{
    public class FileManagementApplicationModule : AbpModule;
}
