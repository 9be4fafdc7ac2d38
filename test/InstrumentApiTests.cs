/*
 * Drives the instrument HTTP endpoints against the shared host. An instrument is created with
 * links to stored tests, and reading it back shows each link filled with its test's name and
 * external id. One link's linearity bounds are edited, the links are listed, and one is deleted.
 * The remaining tests switch auto-validation off for every instrument, check that names and
 * external ids stay unique on create while an update may keep its own values, and look instruments
 * up by a name fragment. Each test uses its own id range because the database is shared.
 */
using System.Net;
using System.Net.Http.Json;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.PagedResultToSelectTwo;
using gardenor.lims.autovalidation.TestInstrument;
using Volo.Abp.Application.Dtos;

namespace gardenor.lims.autovalidation.Tests;

[Collection(HostCollection.Name)]
public class InstrumentApiTests(HostFixture host)
{
    /// <summary>
    /// Links made here are active but leave the link's AVActive unset, unlike SetUpLabAsync; the
    /// ids passed are the stored tests' Guid Ids.
    /// </summary>
    private async Task<InstrumentDto> CreateInstrumentAsync(int glabInstrumentId, string name, params Guid[] testIds) =>
        await host.PostAsync<InstrumentDto>("/api/app/instrument", new CreateInstrumentDto
        {
            GlabInstrumentId = glabInstrumentId,
            Name = name,
            IsActive = true,
            AVActive = true,
            TestInstrumentDtos = testIds.Select(id => new CreateTestInstrumentDto { TestId = id, IsActive = true }).ToList()
        });

    [Fact]
    public async Task Instrument_links_carry_the_stored_tests_and_are_updated_listed_and_deleted()
    {
        var sodium = await host.CreateTestAsync(4101, "Sodium");
        var potassium = await host.CreateTestAsync(4102, "Potassium");
        var instrument = await CreateInstrumentAsync(4100, "Analyser 4100", sodium.Id, potassium.Id);

        var fetched = await host.Client.GetFromJsonAsync<InstrumentDto>($"/api/app/instrument/{instrument.Id}");
        // Order() sorts both lists before comparing, since the API's link order is not part of
        // what is asserted.
        Assert.Equal(["Potassium", "Sodium"], fetched!.TestInstrument.Select(x => x.TestName!).Order());
        Assert.Equal([4101, 4102], fetched.TestInstrument.Select(x => x.GlabTestId).Order());

        // The link to change is found through the instrument id in the query and the TestId in the
        // body.
        var update = new UpdateTestInstrumentDto { TestId = sodium.Id, IsActive = true, LinearityMin = 100, LinearityMax = 200 };
        (await host.Client.PutAsJsonAsync($"/api/app/instrument/test-instrument-entity?instrumentId={instrument.Id}", update)).EnsureSuccessStatusCode();
        var links = await host.Client.GetFromJsonAsync<PagedResultDto<TestInstrumentDto>>($"/api/app/instrument/test-instrument-list?instrumentId={instrument.Id}");
        // A total of 2 shows that the update changed the sodium link in place rather than adding a
        // third.
        Assert.Equal(2, links!.TotalCount);
        var sodiumLink = Assert.Single(links.Items, x => x.TestId == sodium.Id);
        Assert.Equal((100f, 200f), (sodiumLink.LinearityMin, sodiumLink.LinearityMax));

        (await host.Client.DeleteAsync($"/api/app/instrument/test-instrument?instrumentId={instrument.Id}&testId={potassium.Id}")).EnsureSuccessStatusCode();
        fetched = await host.Client.GetFromJsonAsync<InstrumentDto>($"/api/app/instrument/{instrument.Id}");
        // Deleting by instrument and test id leaves only the sodium link.
        Assert.Equal(sodium.Id, Assert.Single(fetched!.TestInstrument).TestId);
    }

    [Fact]
    public async Task AVActive_is_switched_off_for_all_instruments()
    {
        var instrument = await CreateInstrumentAsync(4200, "Analyser 4200");

        // The flag travels in the query with no body, and the response body is a bool, which is
        // asserted true.
        var response = await host.Client.PutAsync("/api/app/instrument/av-active-for-all?enabled=false", null);

        Assert.True(await response.Content.ReadFromJsonAsync<bool>());
        var fetched = await host.Client.GetFromJsonAsync<InstrumentDto>($"/api/app/instrument/{instrument.Id}");
        // Only this instrument is read back, although the call is not limited to it.
        Assert.False(fetched!.AVActive);
    }

    [Fact]
    public async Task Create_reusing_a_name_or_Glab_id_is_refused_and_an_update_keeps_its_own_name()
    {
        var instrument = await CreateInstrumentAsync(4300, "Analyser 4300");

        // This name differs from the stored one only in letter case and is still refused, so the
        // name check ignores case.
        var sameName = await host.Client.PostAsJsonAsync("/api/app/instrument", new CreateInstrumentDto { GlabInstrumentId = 4301, Name = "analyser 4300" });
        var sameGlabId = await host.Client.PostAsJsonAsync("/api/app/instrument", new CreateInstrumentDto { GlabInstrumentId = 4300, Name = "Other 4300" });
        // The update repeats the instrument's own name and external id and is accepted, so the
        // uniqueness check leaves out the instrument being updated.
        var update = await host.Client.PutAsJsonAsync($"/api/app/instrument/{instrument.Id}", new UpdateInstrumentDto { GlabInstrumentId = 4300, Name = "Analyser 4300", Branch = "North" });

        Assert.Equal(HttpStatusCode.BadRequest, sameName.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, sameGlabId.StatusCode);
        Assert.Equal("North", (await update.Content.ReadFromJsonAsync<InstrumentDto>())!.Branch);
    }

    [Fact]
    public async Task Autocomplete_finds_an_instrument_by_a_name_fragment()
    {
        var instrument = await CreateInstrumentAsync(4400, "Hematology XN 4400");

        // "xn 44" matches "Hematology XN 4400" across the space despite the case difference;
        // Single also requires that no other instrument in the shared database matches.
        var found = await host.Client.GetFromJsonAsync<PagedResultDto<SelectTwoDto<Guid>>>("/api/app/instrument/instruments-for-auto-complete?term=xn 44");

        Assert.Equal(instrument.Id, Assert.Single(found!.Items).Id);
    }
}
