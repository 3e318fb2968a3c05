/*
 * Declares the user management ABP module, which configures nothing of its own.
 */
using Volo.Abp.Modularity;

namespace Melteria.UserManagement;

public class UserManagementApplicationModule : AbpModule;
