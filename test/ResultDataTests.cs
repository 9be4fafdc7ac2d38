/*
 * Checks that result groups count as complete only when every result in them is resulted, by
 * visit, sample or single result. It also checks that a live stop for a visit is refused while one
 * of its results is in progress, and that the visit's other result stays unchanged.
 */
using gardenor.lims.autovalidation.ResultData;
using Microsoft.Extensions.DependencyInjection;

namespace gardenor.lims.autovalidation.Tests;

[Collection(HostCollection.Name)]
public class ResultDataTests(HostFixture host)
{
    [Theory]
    [InlineData(CheckTypeEnum.VISIT, 8100L, false)]
    [InlineData(CheckTypeEnum.SAMPLE, 8102L, true)]
    [InlineData(CheckTypeEnum.SAMPLE, 8101L, false)]
    [InlineData(CheckTypeEnum.TEST, 81002L, true)]
    public async Task Results_are_complete_when_every_result_of_the_group_is_resulted(CheckTypeEnum checkType, long id, bool expected)
    {
        // All theory cases share one database, so the first case to run seeds visit 8100 and later
        // cases find result 81001 and skip seeding. Result 81001, on sample 8101, is received with
        // no value; result 81002, on sample 8102, is resulted. So the visit and sample 8101 are
        // incomplete, while sample 8102 and result 81002 are complete.
        if (await host.InScopeAsync(sp => sp.GetRequiredService<IResultDataAppService>().GetIdByResultIdAsync(81001)) == null)
        {
            await host.SetUpLabAsync(8100, (8101, "Iron81"), (8102, "Ferritin81"));
            await host.StoreResultAsync(8100, 81001, 8100, 8101, "Iron81", "", r => (r.SampleId, r.TestStatusId) = (8101, (int)TestStatusEnum.Received));
            await host.StoreResultAsync(8100, 81002, 8100, 8102, "Ferritin81", "40", r => r.SampleId = 8102);
        }

        Assert.Equal(expected, await host.InScopeAsync(sp => sp.GetRequiredService<IResultDataAppService>().CheckResultsAsync(checkType, id)));
    }

    [Fact]
    public async Task Live_stop_refuses_a_result_in_progress_and_keeps_the_rest_unchanged()
    {
        await host.SetUpLabAsync(8200, (8201, "Zinc82"), (8202, "Copper82"));
        await host.StoreResultAsync(8200, 82001, 8200, 8201, "Zinc82", "12");
        await host.StoreResultAsync(8200, 82002, 8200, 8202, "Copper82", "15");
        var service = (IServiceProvider sp) => sp.GetRequiredService<IResultDataAppService>();
        await host.InScopeAsync(sp => service(sp).AutoValidateAsync(82001));

        // Result 82001 is InProgress, so the stop for visit 8200 throws code "autovalidation:417",
        // and 82002 keeps status None.
        var refusal = await Assert.ThrowsAsync<Volo.Abp.BusinessException>(() => host.InScopeAsync(sp => service(sp).StopAsync("stop", visitId: 8200)));

        Assert.Equal("autovalidation:417", refusal.Code);
        var visit = await host.InScopeAsync(sp => service(sp).GetByVisitIdAsync(8200));
        Assert.Equal((byte)AVStatusEnum.None, visit.Single(x => x.ResultId == 82002).AVStatusId);
    }
}
