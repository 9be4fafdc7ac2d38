/*
 * Checks the test endpoints on the shared host: creation, fetch by id, listing, rejection of a
 * duplicate GlabTestId with 400 and its error code, 404 for an unknown id, and list filtering.
 */
using System.Net;
using System.Net.Http.Json;
using gardenor.lims.autovalidation.Test;
using Volo.Abp.Application.Dtos;

namespace gardenor.lims.autovalidation.Tests;

[Collection(HostCollection.Name)]
public class TestApiTests(HostFixture host)
{
    [Fact]
    public async Task Created_test_is_returned_by_get_and_list_and_a_second_with_its_GlabTestId_is_refused()
    {
        var created = await host.PostAsync<TestDto>("/api/app/test", new CreateTestDto { GlabTestId = 9001, Name = "Glucose", IsActive = true });

        var fetched = await host.Client.GetFromJsonAsync<TestDto>($"/api/app/test/{created.Id}");
        Assert.Equal("Glucose", fetched!.Name);
        // MaxResultCount is raised so the new test lands on the one page even when other tests in
        // the collection have added more.
        var list = await host.Client.GetFromJsonAsync<PagedResultDto<TestDto>>("/api/app/test?MaxResultCount=1000");
        Assert.Contains(list!.Items, x => x.Id == created.Id);

        var again = await host.Client.PostAsJsonAsync("/api/app/test", new CreateTestDto { GlabTestId = 9001, Name = "Glucose 2" });
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        Assert.Contains("autovalidation:402", await again.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Unknown_test_id_gives_404()
    {
        var response = await host.Client.GetAsync($"/api/app/test/{Guid.NewGuid()}");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task Test_list_filters_by_GlabTestId_name_fragment_and_IsActive()
    {
        var albumin = await host.CreateTestAsync(9101, "Albumin 9101");
        var inactive = await host.CreateTestAsync(9102, "Bilirubin 9102", isActive: false);

        var byGlabId = await host.Client.GetFromJsonAsync<PagedResultDto<TestDto>>("/api/app/test?GlabTestId=9101");
        // The fragment is matched regardless of case and anywhere in the name, so BUMIN 91 finds
        // Albumin 9101 alone.
        var byName = await host.Client.GetFromJsonAsync<PagedResultDto<TestDto>>("/api/app/test?Name=BUMIN 91");
        var inactiveOnly = await host.Client.GetFromJsonAsync<PagedResultDto<TestDto>>("/api/app/test?IsActive=false&MaxResultCount=1000");

        Assert.Equal(albumin.Id, Assert.Single(byGlabId!.Items).Id);
        Assert.Equal(albumin.Id, Assert.Single(byName!.Items).Id);
        // Single on the inactive list holds only while no other test in the shared host creates an
        // inactive test.
        Assert.Equal(inactive.Id, Assert.Single(inactiveOnly!.Items).Id);
    }
}
