/*
 * Lists identity users page by page, leaving out anyone who holds the Patient, ReferringPhysician
 * or Insurer role. The ids of those roles are fetched first and used as an exclusion filter.
 * Optional trimmed, case-insensitive substring filters on phone, email and user name come next,
 * along with a filter on role ids. The total is counted before sorting and paging, and the page is
 * then mapped to DTOs.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;

namespace Melteria.Management.Identity
{
    public class MelteriaIdentityUserAppService : ApplicationService, IMelteriaIdentityUserAppService
    {
        private IIdentityRoleRepository RoleRepository;
        private IIdentityUserRepository UserRepository;

        public MelteriaIdentityUserAppService(
            IIdentityRoleRepository roleRepository,
            IIdentityUserRepository userRepository)
        {
            RoleRepository = roleRepository;
            UserRepository = userRepository;
        }
        public virtual async Task<PagedResultDto<IdentityUserWithRolesDto>> MelteriaGetListAsync(IdentityUserGetListDto input)
        {
            // Role names are matched with LIKE. These names contain no wildcard characters, so
            // each behaves as a match on the whole name under the database's collation.
            var roleNames = new List<string>() { "Patient", "ReferringPhysician", "Insurer" };
            // ToList runs this query right away, so the role ids become a fixed list that the user
            // query below embeds.
            var rolesIds = (await RoleRepository.GetDbSetAsync()).Where(x => roleNames.Any(r => EF.Functions.Like(x.Name, r))).Select(x => x.Id).ToList();
            // Roles are included because both the filters and the DTO mapper read them. The
            // exclusion comes before any role filter, so a user holding role A and Patient is
            // still left out when the input asks for A. Each text filter applies only when its
            // input is not blank, and both sides are trimmed and lowercased.
            var queryable = (await UserRepository.GetDbSetAsync())
                .Include(x => x.Roles)
                .Where(x => !x.Roles.Any(r => rolesIds.Contains(r.RoleId)))
                .WhereIf(!string.IsNullOrWhiteSpace(input.PhoneNumber), x => x.PhoneNumber.Trim().ToLower().Contains(input.PhoneNumber.Trim().ToLower()))
                .WhereIf(!string.IsNullOrWhiteSpace(input.Email), x => x.Email.Trim().ToLower().Contains(input.Email.Trim().ToLower()))
                .WhereIf(!string.IsNullOrWhiteSpace(input.UserName), x => x.UserName.Trim().ToLower().Contains(input.UserName.Trim().ToLower()))
                .WhereIf(input.Roles != null && input.Roles.Count() > 0, x => x.Roles.Any(r => input.Roles.Contains(r.RoleId)));
            // The count runs on the filtered query before paging, so TotalCount is the full match
            // count and not the size of the page.
            var totalCount = await AsyncExecuter.CountAsync(queryable);
            queryable = queryable
                .ApplySorting(input.Sorting)
                .ApplyPaging(input.SkipCount, input.MaxResultCount);
            // Only this query returns the page of users. It is mapped to DTOs in memory below.
            var data = await AsyncExecuter.ToListAsync(queryable);
            return new PagedResultDto<IdentityUserWithRolesDto>
            {
                Items = data.Select(x => x.ToIdentityUserWithRolesDto()).ToList(),
                TotalCount = totalCount
            };
        }
    }
}
