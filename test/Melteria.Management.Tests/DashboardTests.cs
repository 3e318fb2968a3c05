/*
 * Seeds one new tenant through repositories with patients, physicians, services, modalities,
 * coverage plans, WhatsApp messages and branch authorities. It then checks the figures of the
 * dashboard endpoint against hand-counted values. Seeding runs inside factory.InTenantAsync so the
 * rows belong to tenant t, and the HTTP call uses a client for the same tenant. Rows and Heatmap
 * flatten each chart's JSON into strings, so each chart compares as one list.
 */
using System.Globalization;
using AbpExt.BranchAuthorityManagement.BranchAuthority;
using AbpExt.WhatsApp;
using Melteria.Masterdata.CoveragePlan;
using Melteria.Masterdata.Modality;
using Melteria.Masterdata.Service;
using Melteria.UserManagement.Patient;
using Melteria.UserManagement.PerformingPhysician;
using Melteria.UserManagement.ReferringPhysician;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using static Melteria.Masterdata.Enums.ServiceTypeEnum;
using S = AbpExt.WhatsApp.MessageStatusEnum;
using MG = Melteria.UserManagement.PerformingPhysician.ModalityGroupValueObject;

namespace Melteria.Management.Tests;

[Collection(nameof(ManagementCollection))]
public class DashboardTests(ManagementFactory factory)
{
    [Fact]
    public async Task Dashboard_counts_the_rows_of_its_tenant()
    {
        var t = await factory.CreateTenantAsync();
        // All seeded dates and the expected month and day labels are offsets from this one
        // instant.
        var now = DateTime.UtcNow;
        await factory.InTenantAsync(t, async sp =>
        {
            async Task Add<T>(params T[] items) where T : class, IEntity<Guid>
            {
                foreach (var item in items) await sp.GetRequiredService<IRepository<T, Guid>>().InsertAsync(item);
            }
            PatientEntity P(Gender g, int age, string city, int monthsAgo)
                => new(G(), t, g, now.AddYears(-age).AddDays(-5), city == null ? null : new(city), now.AddMonths(-monthsAgo));
            ModalityEntity M(bool active, string branch, string group) => new(G(), t, active, branch == null ? null : new(branch), new(group));
            PerformingPhysicianEntity Doc(bool active, params string[][] calcs)
                => new(G(), t, active, calcs.Select(c => new PerformingPhysicianModalityGroupCalculationEntity(G(), t, c.Select(n => new MG(n)).ToList())).ToList());

            // Ages 10, 35, 80 and 36 give one male aged 0-17, one female aged 30-44, one female
            // aged 75+ and one male aged 30-44. The two rows from this month give
            // newPatientsThisMonth 2, and the row from 13 months ago is counted only in the
            // trend's starting cumulative total of 1.
            await Add(P(Gender.Male, 10, "Riyadh", 0), P(Gender.Female, 35, "Riyadh", 0), P(Gender.Female, 80, "Jeddah", 2), P(Gender.Male, 36, null, 13));
            // Only the first doctor has groups, yet the expected counts are CT 2 and MR 1, so CT
            // counts once for each of its two calculations. The inactive doctor's US is absent,
            // and activePhysicians is 2.
            await Add(Doc(true, ["CT", "MR"], ["CT"]), Doc(true), Doc(false, ["US"]));
            await Add(new ReferringPhysicianEntity(G(), t), new ReferringPhysicianEntity(G(), t));
            // The inactive Lab package is left out, and the Procedure with no category appears as
            // "Unassigned".
            await Add(new ServiceEntity(G(), t, true, Examination, new("Radiology")), new ServiceEntity(G(), t, true, Examination, new("Radiology")),
                new ServiceEntity(G(), t, true, Procedure, null), new ServiceEntity(G(), t, false, Package, new("Lab")));
            // The inactive CT modality is left out, and the modality with no branch is grouped
            // under "Unassigned".
            await Add(M(true, "Main", "CT"), M(true, "Main", "CT"), M(true, "Main", "MR"), M(true, null, "US"), M(false, "Main", "CT"));
            // The inactive Bronze plan is left out, yet Beta still gets a Silver cell of 0 because
            // another provider has an active Silver plan.
            await Add(new CoveragePlanEntity(G(), t, "Gold", true, new("Acme")), new CoveragePlanEntity(G(), t, "Silver", true, new("Acme")),
                new CoveragePlanEntity(G(), t, "Gold", true, new("Beta")), new CoveragePlanEntity(G(), t, "Bronze", false, new("Beta")));
            var messages = sp.GetRequiredService<IRepository<Message, Guid>>();
            // Expected funnel: the 40-day-old Invalid message is outside it, leaving 5 created.
            // Processed excludes Pending (4), Sent is 2 WhatsApp plus 1 SMS (3), and Failed is 1.
            foreach (var (status, days) in new[] { (S.SentviaWhatsApp, 0), (S.SentviaWhatsApp, 0), (S.Failed, 0), (S.Pending, 3), (S.SentviaSMS, 3), (S.Invalid, 40) })
            {
                // After the insert, the DbContext entry overwrites CreationTime, which backdates
                // each message by its number of days.
                var message = await messages.InsertAsync(new Message(G(), t, "5", "hi", false, status));
                (await messages.GetDbSetAsync()).Entry(message).Property(m => m.CreationTime).CurrentValue = now.AddDays(-days);
            }
            // C is inactive. branchStaffing then counts users per branch: A has two users, B has
            // one, and C is left out.
            var (a, b, c) = (new AuthorityBranch(G(), "A", true, t), new AuthorityBranch(G(), "B", true, t), new AuthorityBranch(G(), "C", false, t));
            await Add(a, b, c);
            foreach (var branches in new[] { new[] { a, b }, [a], [c] })
            {
                var user = new UserBranchAuthorities(G(), G(), t);
                user.UserAuthorityBranchConfigurations.AddRange(branches.Select(x => new UserAuthorityBranchConfiguration(G(), user.Id, x.Id, ["r"])));
                await Add(user);
            }
            // The result is unused; it is there only to give InTenantAsync a value to return.
            return 0;
        });

        var d = (await factory.Client(tenant: t.ToString()).GetJsonAsync("/api/app/dashboard/dashboard-data")).Json;
        Assert.Equal((4, 2, 2, 2), ((int)d["totalPatients"], (int)d["newPatientsThisMonth"], (int)d["activePhysicians"], (int)d["referringPhysicians"]));
        var trend = Rows(d["patientRegistrationTrend"], "month", "newPatients", "cumulativeTotal").ToList();
        string Month(int ago) => now.AddMonths(-ago).ToString("MMM yyyy ", CultureInfo.InvariantCulture);
        // Indexes 0, 9 and 11 of the 12-month trend are the months 11, 2 and 0 months ago, with
        // their new and cumulative counts.
        Assert.Equal([Month(11) + "0 1", Month(2) + "1 2", Month(0) + "2 4"], [trend[0], trend[9], trend[11]]);
        Assert.Equal(["0-17 1 0", "18-29 0 0", "30-44 1 1", "45-59 0 0", "60-74 0 0", "75+ 0 1"], Rows(d["patientDemographics"], "ageRange", "male", "female"));
        Assert.Equal(["Riyadh 2", "Jeddah 1"], Rows(d["patientGeographicDistribution"]));
        Assert.Equal(["CT 2", "MR 1"], Rows(d["physiciansByModalityGroup"]));
        Assert.Equal(["Examination Radiology 2", "Procedure Unassigned 1"], Heatmap(d["serviceCatalogByType"]));
        Assert.Equal(["Main CT 2", "Main MR 1", "Unassigned US 1"], Rows(d["modalityDistributionByBranch"], "branch", "modalityGroup", "count").Order());
        Assert.Equal(["Acme Gold 1", "Acme Silver 1", "Beta Gold 1", "Beta Silver 0"], Heatmap(d["coveragePlanVsProvider"]));
        var messages = Rows(d["messageVolumeTrend"], "date", "status", "count").ToList();
        string Day(int ago) => now.AddDays(-ago).ToString("MMM dd ", CultureInfo.InvariantCulture);
        // Only the day order (3 days ago, then today) is asserted, so each day's two rows are
        // sorted before comparing.
        Assert.Equal([Day(3) + "Pending 1", Day(3) + "Sent (SMS) 1", Day(0) + "Failed 1", Day(0) + "Sent (WhatsApp) 2"], messages[..2].Order().Concat(messages[2..].Order()));
        Assert.Equal(["Created 5", "Processed 4", "Sent 3", "Failed 1"], Rows(d["messageStatusFunnel"]));
        Assert.Equal(["A 2", "B 1"], Rows(d["branchStaffing"]));
    }

    private static Guid G() => Guid.NewGuid();

    /// <summary>
    /// With no keys given, each point prints as "name value".
    /// </summary>
    private static IEnumerable<string> Rows(JToken list, params string[] keys)
        => list.Select(p => string.Join(" ", (keys.Length > 0 ? keys : ["name", "value"]).Select(k => p[k])));

    /// <summary>
    /// Each series name is put before each of its points' x and y, and the whole list is sorted, so
    /// the order of series and points does not matter.
    /// </summary>
    private static IEnumerable<string> Heatmap(JToken series) => series.SelectMany(s => s["data"].Select(p => $"{s["name"]} {p["x"]} {p["y"]}")).Order();
}
