/*
 * Builds the management dashboard's aggregate figures for charts, reading several repositories and
 * writing nothing back. GetDashboardDataAsync creates an empty DashboardDataDto, takes one UTC
 * timestamp and month start, and passes them to five loaders. Each loader fills its own DTO
 * properties. Each one pushes filtering and small projections into the query, then does the
 * grouping, bucketing and ordering in memory. The only state the loaders share is the DTO and that
 * single timestamp, so every section is measured against the same moment.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AbpExt.WhatsApp;
using Melteria.Masterdata.CoveragePlan;
using Melteria.Masterdata.CoveragePlanService;
using Melteria.Masterdata.Modality;
using Melteria.Masterdata.Service;
using Melteria.UserManagement.PerformingPhysician;
using Melteria.UserManagement.Patient;
using Melteria.UserManagement.ReferringPhysician;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories;
using AbpExt.BranchAuthorityManagement.BranchAuthority;

namespace Melteria.Management.Dashboard
{
    /// <summary>
    /// Read-only service whose single public method takes no parameters and returns counts and
    /// groupings over whatever the injected repositories expose.
    /// </summary>
    public class DashboardAppService : ManagementAppService, IDashboardAppService
    {
        private readonly IRepository<PatientEntity, Guid> _patientRepository;
        private readonly IRepository<PerformingPhysicianEntity, Guid> _physicianRepository;
        private readonly IRepository<ReferringPhysicianEntity, Guid> _referringPhysicianRepository;
        private readonly IRepository<ServiceEntity, Guid> _serviceRepository;
        private readonly IRepository<ModalityEntity, Guid> _modalityRepository;
        private readonly IRepository<CoveragePlanEntity, Guid> _coveragePlanRepository;
        private readonly IRepository<CoveragePlanServiceEntity, Guid> _coveragePlanServiceRepository;
        private readonly IRepository<Message, Guid> _messageRepository;
        private readonly IRepository<AuthorityBranch, Guid> _authorityBranchRepository;
        private readonly IRepository<UserBranchAuthorities, Guid> _userBranchAuthoritiesRepository;

        public DashboardAppService(
            IRepository<PatientEntity, Guid> patientRepository,
            IRepository<PerformingPhysicianEntity, Guid> physicianRepository,
            IRepository<ReferringPhysicianEntity, Guid> referringPhysicianRepository,
            IRepository<ServiceEntity, Guid> serviceRepository,
            IRepository<ModalityEntity, Guid> modalityRepository,
            IRepository<CoveragePlanEntity, Guid> coveragePlanRepository,
            IRepository<CoveragePlanServiceEntity, Guid> coveragePlanServiceRepository,
            IRepository<Message, Guid> messageRepository,
            IRepository<AuthorityBranch, Guid> authorityBranchRepository,
            IRepository<UserBranchAuthorities, Guid> userBranchAuthoritiesRepository)
        {
            _patientRepository = patientRepository;
            _physicianRepository = physicianRepository;
            _referringPhysicianRepository = referringPhysicianRepository;
            _serviceRepository = serviceRepository;
            _modalityRepository = modalityRepository;
            _coveragePlanRepository = coveragePlanRepository;
            _coveragePlanServiceRepository = coveragePlanServiceRepository;
            _messageRepository = messageRepository;
            _authorityBranchRepository = authorityBranchRepository;
            _userBranchAuthoritiesRepository = userBranchAuthoritiesRepository;
        }

        public async Task<DashboardDataDto> GetDashboardDataAsync()
        {
            var dto = new DashboardDataDto();
            // One UTC snapshot is reused by every loader, so month boundaries, ages and the 30-day
            // message window agree. monthStart drops the day and time: a timestamp on the 15th at
            // 14:00 becomes the 1st of that month at midnight.
            var now = DateTime.UtcNow;
            var monthStart = new DateTime(now.Year, now.Month, 1);

            await LoadPatientDataAsync(dto, now, monthStart);
            await LoadPhysicianDataAsync(dto);
            await LoadMasterdataDataAsync(dto);
            await LoadMessageDataAsync(dto, now);
            await LoadBranchDataAsync(dto);

            return dto;
        }

        private async Task LoadPatientDataAsync(DashboardDataDto dto, DateTime now, DateTime monthStart)
        {
            var qPatient = await _patientRepository.GetQueryableAsync();

            dto.TotalPatients = await qPatient.LongCountAsync();
            dto.NewPatientsThisMonth = await qPatient.Where(p => p.CreationTime >= monthStart).LongCountAsync();

            // The window starts on the first of the month eleven months back, so the 12 loop
            // buckets cover those months plus the current one. Run in March, it spans April of the
            // previous year through March.
            var firstOfMonthTrend = now.AddMonths(-11);
            firstOfMonthTrend = new DateTime(firstOfMonthTrend.Year, firstOfMonthTrend.Month, 1);

            // Only CreationTime is fetched for patients inside the window, and the per-month
            // counting happens in memory.
            var patientsTrend = await qPatient.Where(p => p.CreationTime >= firstOfMonthTrend).Select(p => new { p.CreationTime }).ToListAsync();
            var registrationTrend = new List<RegistrationTrendPointDto>();
            // Seeding with every patient created before the window makes CumulativeTotal a running
            // all-time total rather than a total within the 12 months.
            long cumulative = await qPatient.Where(p => p.CreationTime < firstOfMonthTrend).LongCountAsync();

            for (int i = 0; i < 12; i++)
            {
                var date = firstOfMonthTrend.AddMonths(i);
                var next = date.AddMonths(1);

                // The bucket is half-open [date, next), so a patient created exactly at midnight
                // on the 1st is counted in one month only.
                var countInMonth = patientsTrend.Count(p => p.CreationTime >= date && p.CreationTime < next);
                cumulative += countInMonth;

                // The month label is formatted with the current culture's abbreviated month name.
                registrationTrend.Add(new RegistrationTrendPointDto
                {
                    Month = date.ToString("MMM yyyy"),
                    NewPatients = countInMonth,
                    CumulativeTotal = cumulative
                });
            }
            dto.PatientRegistrationTrend = registrationTrend;

            // Gender and date of birth are loaded for every patient, because age bucketing is done
            // in memory.
            var patientBasicInfos = await qPatient.Select(p => new { p.Gender, p.DateOfBirth }).ToListAsync();

            // Six fixed buckets, whose order must match the index chain below; index 0 is under 18
            // and index 5 is 75 and over.
            var demographics = new[] { "0-17", "18-29", "30-44", "45-59", "60-74", "75+" }
                .Select(ar => new DemographicPointDto { AgeRange = ar }).ToList();

            foreach (var p in patientBasicInfos)
            {
                // Compute age
                var age = now.Year - p.DateOfBirth.Year;
                // The year difference is reduced by one when the birthday has not yet come this
                // year. Someone born in June, checked in March of the year they turn 24, first
                // gets 24 and then 23.
                if (p.DateOfBirth.Date > now.AddYears(-age)) age--;

                int index;
                if (age < 18) index = 0;
                else if (age < 30) index = 1;
                else if (age < 45) index = 2;
                else if (age < 60) index = 3;
                else if (age < 75) index = 4;
                else index = 5;

                // Patients of any other gender are counted in neither column, so bucket totals can
                // be below TotalPatients.
                if (p.Gender == Gender.Male) demographics[index].Male++;
                else if (p.Gender == Gender.Female) demographics[index].Female++;
            }
            dto.PatientDemographics = demographics;

            // Null or empty city names are excluded, and the grouping, counting and top-10 cut all
            // run in the query.
            var cityData = await qPatient
                .Where(p => p.Address != null && p.Address.CityName != null && p.Address.CityName != "")
                .GroupBy(p => p.Address.CityName)
                .Select(g => new NameValueDto { Name = g.Key, Value = g.LongCount() })
                .OrderByDescending(g => g.Value)
                .Take(10)
                .ToListAsync();
            dto.PatientGeographicDistribution = cityData;
        }

        private async Task LoadPhysicianDataAsync(DashboardDataDto dto)
        {
            var qPhysician = await _physicianRepository.GetQueryableAsync();
            // The details queryable eagerly loads ModalityGroups for the distribution below, while
            // the plain queryable serves the cheap counts.
            var qPhysicianWithDetails = await _physicianRepository.WithDetailsAsync(p => p.ModalityGroups);

            dto.ActivePhysicians = await qPhysician.Where(p => p.IsActive).LongCountAsync();

            var qRef = await _referringPhysicianRepository.GetQueryableAsync();
            dto.ReferringPhysicians = await qRef.LongCountAsync();

            // All active physicians are materialised with their groups, and two nested lists are
            // then flattened. Null lists count as empty, and each value-object occurrence counts
            // once, so a physician listed under the same group in two calculation entries adds
            // two.
            var modalityDistData = await qPhysicianWithDetails
                .Where(p => p.IsActive)
                .ToListAsync();

            // Project into memory LINQ
            var physMg = modalityDistData
                .SelectMany(p => p.ModalityGroups ?? Enumerable.Empty<PerformingPhysicianModalityGroupCalculationEntity>())
                .SelectMany(mg => mg.ModalityGroups ?? new List<Melteria.UserManagement.PerformingPhysician.ModalityGroupValueObject>())
                .GroupBy(g => g.ModalityGroupName)
                .Select(g => new NameValueDto { Name = g.Key, Value = g.LongCount() })
                .OrderByDescending(g => g.Value)
                .ToList();

            dto.PhysiciansByModalityGroup = physMg;
        }

        private async Task LoadMasterdataDataAsync(DashboardDataDto dto)
        {
            // A service with no group is labelled "Unassigned", and the service type is turned
            // into text through the enum name.
            var svcData = await (await _serviceRepository.GetQueryableAsync())
                .Where(s => s.IsActive)
                .Select(s => new { ServiceType = s.ServiceType.ToString(), GroupName = s.ServiceGroup != null ? s.ServiceGroup.ServiceGroupName : "Unassigned" })
                .ToListAsync();

            // There is one heatmap series per service type. A series only has points for groups
            // that actually hold services, so series can differ in their X values.
            dto.ServiceCatalogByType = svcData
                .GroupBy(s => s.ServiceType)
                .Select(g => new HeatmapSeriesDto
                {
                    Name = g.Key,
                    Data = g.GroupBy(x => x.GroupName)
                            .Select(x => new HeatmapPointDto { X = x.Key, Y = x.LongCount() }).ToList()
                }).ToList();

            // A missing branch or modality group falls back to "Unassigned" inside the projection,
            // so grouping never sees a null key.
            var modalityData = await (await _modalityRepository.GetQueryableAsync())
                .Where(m => m.IsActive)
                .Select(m => new
                {
                    BranchName = m.Branch != null ? m.Branch.BranchName : "Unassigned",
                    GroupName = m.Group != null ? m.Group.ModalityGroupName : "Unassigned"
                }).ToListAsync();

            // One bar segment is produced per branch and group pair that occurs, and pairs with no
            // modalities are simply absent.
            dto.ModalityDistributionByBranch = modalityData
                .GroupBy(m => new { m.BranchName, m.GroupName })
                .Select(g => new StackedBarPointDto
                {
                    Branch = g.Key.BranchName,
                    ModalityGroup = g.Key.GroupName,
                    Count = g.LongCount()
                }).ToList();

            var planData = await (await _coveragePlanRepository.GetQueryableAsync())
                .Where(cp => cp.Active)
                .Select(cp => new { PlanName = cp.Name, ProviderName = cp.InsuranceProvider != null ? cp.InsuranceProvider.InsuranceProviderName : "Unknown" })
                .ToListAsync();

            // Providers are ranked by number of active plans and plan names by occurrences, each
            // capped at 8. Ties keep first-seen order because OrderByDescending is stable.
            var topProviders = planData.GroupBy(p => p.ProviderName).OrderByDescending(g => g.Count()).Take(8).Select(g => g.Key).ToList();
            var topPlans = planData.GroupBy(p => p.PlanName).OrderByDescending(g => g.Count()).Take(8).Select(g => g.Key).ToList();

            // This builds an up to 8×8 presence matrix where Y is 1 or 0, not a count. It is 1
            // when any active plan with that name belongs to that provider.
            dto.CoveragePlanVsProvider = topProviders.Select(provider => new HeatmapSeriesDto
            {
                Name = provider,
                Data = topPlans.Select(plan => new HeatmapPointDto
                {
                    X = plan,
                    Y = planData.Any(p => p.PlanName == plan && p.ProviderName == provider) ? 1 : 0
                }).ToList()
            }).ToList();
        }

        private async Task LoadMessageDataAsync(DashboardDataDto dto, DateTime now)
        {
            var msgs = await _messageRepository.GetQueryableAsync();
            // Subtracting 29 days and truncating to midnight gives 30 calendar days including
            // today.
            var trendStart = now.AddDays(-29).Date;
            var trendMsgs = await msgs.Where(m => m.CreationTime >= trendStart).Select(m => new { m.CreationTime, m.MessageStatus }).ToListAsync();

            // Statuses missing from this map fall back to the enum name in GetValueOrDefault
            // below.
            var statusNames = new Dictionary<MessageStatusEnum, string>
            {
                { MessageStatusEnum.Pending, "Pending" },
                { MessageStatusEnum.InProgress, "In Progress" },
                { MessageStatusEnum.SentviaWhatsApp, "Sent (WhatsApp)" },
                { MessageStatusEnum.SentviaSMS, "Sent (SMS)" },
                { MessageStatusEnum.Failed, "Failed" },
                { MessageStatusEnum.Invalid, "Invalid" },
                { MessageStatusEnum.International, "Intl" }
            };

            // There is one point per day and status pair, and days without messages produce no
            // points. Within a day, statuses appear in first-seen order.
            dto.MessageVolumeTrend = trendMsgs
                .GroupBy(m => new { Date = m.CreationTime.Date, m.MessageStatus })
                .OrderBy(g => g.Key.Date)
                .Select(g => new MessageTrendPointDto
                {
                    Date = g.Key.Date.ToString("MMM dd"),
                    Status = statusNames.GetValueOrDefault(g.Key.MessageStatus, g.Key.MessageStatus.ToString()),
                    Count = g.LongCount()
                }).ToList();

            // All funnel stages count the same 30-day message set. "Processed" relies on the
            // numeric order of MessageStatusEnum, counting every status at or above InProgress.
            dto.MessageStatusFunnel = new List<NameValueDto>
            {
                new NameValueDto { Name = "Created", Value = trendMsgs.Count },
                new NameValueDto { Name = "Processed", Value = trendMsgs.Count(m => m.MessageStatus >= MessageStatusEnum.InProgress) },
                new NameValueDto { Name = "Sent", Value = trendMsgs.Count(m => m.MessageStatus == MessageStatusEnum.SentviaWhatsApp || m.MessageStatus == MessageStatusEnum.SentviaSMS) },
                new NameValueDto { Name = "Failed", Value = trendMsgs.Count(m => m.MessageStatus >= MessageStatusEnum.Invalid && m.MessageStatus != MessageStatusEnum.SentviaSMS) }
            };
        }

        private async Task LoadBranchDataAsync(DashboardDataDto dto)
        {
            // Only active branches get a bar, so staff linked only to inactive branches are not
            // shown.
            var branches = await (await _authorityBranchRepository.GetQueryableAsync())
                .Where(b => b.IsActive)
                .Select(b => new { b.Id, b.Name })
                .ToListAsync();

            // Every user-branch authority row is loaded with its configurations, and the matching
            // against branches is done in memory.
            var userBranchData = await (await _userBranchAuthoritiesRepository.WithDetailsAsync(u => u.UserAuthorityBranchConfigurations)).ToListAsync();

            // A user counts once per branch if any configuration points to it, however many such
            // configurations exist. The list is sorted by count, descending.
            dto.BranchStaffing = branches.Select(b => new NameValueDto
            {
                Name = b.Name,
                Value = userBranchData.Count(u => u.UserAuthorityBranchConfigurations.Any(c => c.AuthorityBranchId == b.Id))
            }).OrderByDescending(b => b.Value).ToList();
        }
    }
}
