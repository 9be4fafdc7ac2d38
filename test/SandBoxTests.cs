/*
 * Exercises the sand-box HTTP endpoints against a host shared by the whole collection. Each test
 * seeds a visit with two stored results, copies them into sand-box rows, and then checks
 * auto-validation, stopping by visit, or spreadsheet export. Each test uses its own visit id, so
 * rows left in the shared host by the other tests do not affect its assertions.
 */
using System.Net;
using System.Net.Http.Json;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.SandBox;
using NPOI.XSSF.UserModel;

namespace gardenor.lims.autovalidation.Tests;

[Collection(HostCollection.Name)]
public class SandBoxTests(HostFixture host)
{
    /// <summary>
    /// Derives every id from the visit id: for 7100 the tests are 7101 and 7102 and the result ids
    /// are 71001 and 71002, which the copy request turns into rows that are read back by visit.
    /// </summary>
    private async Task<List<SandBoxDto>> CopyVisitAsync(int id)
    {
        await host.SetUpLabAsync(id, (id + 1, $"Calcium{id}"), (id + 2, $"Magnesium{id}"));
        var first = await host.StoreResultAsync(id, id * 10 + 1, id, id + 1, $"Calcium{id}", "2.3");
        var second = await host.StoreResultAsync(id, id * 10 + 2, id, id + 2, $"Magnesium{id}", "0.9");
        await host.PostAsync<SandBoxDto>("/api/app/sand-box", new CreateUpdateSandBoxDto { ResultIds = [first.Id, second.Id] });
        return (await host.Client.GetFromJsonAsync<List<SandBoxDto>>($"/api/app/sand-box/by-visit-id?visitId={id}"))!;
    }

    [Fact]
    public async Task Rows_are_made_from_result_ids_and_a_second_auto_validation_is_refused()
    {
        var rows = await CopyVisitAsync(7100);
        Assert.Equal([71001, 71002], rows.Select(x => x.ResultId).Order());

        var validated = await (await host.Client.PostAsync("/api/app/sand-box/auto-validate?resultId=71001", null)).Content.ReadFromJsonAsync<SandBoxDto>();
        // The first call moves the row to InProgress, and the same call repeated must be refused
        // with 403 and the error code in the body.
        var again = await host.Client.PostAsync("/api/app/sand-box/auto-validate?resultId=71001", null);

        Assert.Equal((byte)AVStatusEnum.InProgress, validated!.AVStatusId);
        Assert.Equal(HttpStatusCode.Forbidden, again.StatusCode);
        Assert.Contains("autovalidation:417", await again.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Stop_by_visit_passes_every_row_of_the_visit_and_names_the_failed_check()
    {
        await CopyVisitAsync(7200);

        var stopped = await (await host.Client.PostAsync("/api/app/sand-box/stop?comment=LinearityCheckHandller&visitId=7200", null)).Content.ReadFromJsonAsync<List<SandBoxDto>>();

        Assert.Equal(2, stopped!.Count);
        Assert.All(stopped, x => Assert.Equal(((byte)AVStatusEnum.Pass, "Linearity Failure"), (x.AVStatusId, x.Comment)));
    }

    [Fact]
    public async Task Export_is_a_workbook_with_a_header_row_and_a_row_per_record()
    {
        await CopyVisitAsync(7300);

        var response = await host.Client.PostAsJsonAsync("/api/app/sand-box/export-stains-data-excel", new SandBoxGetListDto { VisitId = 7300 });

        var sheet = new XSSFWorkbook(await response.Content.ReadAsStreamAsync()).GetSheetAt(0);
        Assert.Equal("Visit Id", sheet.GetRow(0).GetCell(0).StringCellValue);
        // LastRowNum is zero-based, so 2 means a header row plus the two copied records.
        Assert.Equal(2, sheet.LastRowNum);
        Assert.Equal("7300", sheet.GetRow(1).GetCell(0).StringCellValue);
    }
}
