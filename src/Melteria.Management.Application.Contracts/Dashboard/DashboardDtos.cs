/*
 * Shapes of the management dashboard, which one call returns as a single DashboardDataDto of
 * headline counts plus chart series. Every list starts empty rather than null, so a dashboard with
 * no data still serializes each series as an empty array. All counts are long. The series reuse a
 * few generic shapes: name-value pairs, named series of labelled points, and flat rows the client
 * has to group itself.
 */
namespace Melteria.Management.Dashboard;

public class DashboardDataDto
{
    public long TotalPatients { get; set; }
    public long NewPatientsThisMonth { get; set; }
    public List<RegistrationTrendPointDto> PatientRegistrationTrend { get; set; } = new();
    public List<DemographicPointDto> PatientDemographics { get; set; } = new();
    public List<NameValueDto> PatientGeographicDistribution { get; set; } = new();
    public long ActivePhysicians { get; set; }
    public long ReferringPhysicians { get; set; }
    public List<NameValueDto> PhysiciansByModalityGroup { get; set; } = new();
    public List<HeatmapSeriesDto> ServiceCatalogByType { get; set; } = new();
    public List<StackedBarPointDto> ModalityDistributionByBranch { get; set; } = new();
    public List<HeatmapSeriesDto> CoveragePlanVsProvider { get; set; } = new();
    public List<MessageTrendPointDto> MessageVolumeTrend { get; set; } = new();
    public List<NameValueDto> MessageStatusFunnel { get; set; } = new();
    public List<NameValueDto> BranchStaffing { get; set; } = new();
}

public class NameValueDto
{
    public string Name { get; set; }
    public long Value { get; set; }
}

public class RegistrationTrendPointDto
{
    public string Month { get; set; }
    public long NewPatients { get; set; }
    public long CumulativeTotal { get; set; }
}

public class DemographicPointDto
{
    public string AgeRange { get; set; }
    public long Male { get; set; }
    public long Female { get; set; }
}

public class HeatmapSeriesDto
{
    public string Name { get; set; }
    public List<HeatmapPointDto> Data { get; set; } = new();
}

public class HeatmapPointDto
{
    public string X { get; set; }
    public long Y { get; set; }
}

/// <summary>
/// One flat row per Branch and ModalityGroup pair, carrying that pair's count.
/// </summary>
public class StackedBarPointDto
{
    public string Branch { get; set; }
    public string ModalityGroup { get; set; }
    public long Count { get; set; }
}

/// <summary>
/// Flat rows keyed by Date and Status, both strings, so one day yields one row per status.
/// </summary>
public class MessageTrendPointDto
{
    public string Date { get; set; }
    public string Status { get; set; }
    public long Count { get; set; }
}
