/*
 * Integration tests that drive the host over HTTP. Each test sets up a lab with its own ids
 * through the shared HostFixture, stores a result, posts it to the auto-validator and reads it
 * back by id to check AVStatusId and Comment. The ids differ per test (6100, 6200, 6400 to 6470)
 * because every test in the collection works against the same host and data. In the theory the
 * result is stored first and the test, link or instrument is changed afterwards, so the change is
 * in force when validation runs. A stopped result is expected to carry AVStatusEnum.Pass, and an
 * auto-validated one InProgress.
 */
using System.Net.Http.Json;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.Rule;
using gardenor.lims.autovalidation.Test;
using gardenor.lims.autovalidation.TestInstrument;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace gardenor.lims.autovalidation.Tests;

[Collection(HostCollection.Name)]
public class AutoValidationTests(HostFixture host)
{
    /// <summary>
    /// EnsureSuccessStatusCode makes a failing validate call fail the test; the result is then
    /// fetched again, so the assertions look at what was stored rather than at the posted copy.
    /// </summary>
    private async Task<ResultDataDto> ValidateAsync(ResultDataDto result)
    {
        (await host.Client.PostAsJsonAsync("/api/app/auto-validator/validate", result)).EnsureSuccessStatusCode();
        return (await host.Client.GetFromJsonAsync<ResultDataDto>($"/api/app/result-data/{result.Id}"))!;
    }

    [Fact]
    public async Task In_range_result_passes_every_link_and_an_active_rule_auto_validates_it()
    {
        await host.SetUpLabAsync(6100, (6101, "Glucose61"));
        await host.PostAsync<RuleDto>("/api/app/rule", new CreateUpdateRuleDto
        {
            Name = "glucose 61", IsActive = true, RuleExpression = """rule g when isnormal("Glucose61") then autovalidate("Glucose61") end"""
        });
        var result = await host.StoreResultAsync(61, 61001, 6100, 6101, "Glucose61", "95");

        var validated = await ValidateAsync(result);

        Assert.Equal((byte)AVStatusEnum.InProgress, validated.AVStatusId);
        Assert.Equal("Validated by AV", validated.Comment);
    }

    [Fact]
    public async Task Result_outside_its_linearity_range_is_stopped()
    {
        var instrument = await host.SetUpLabAsync(6200, (6201, "Urea62"));
        var link = instrument.TestInstrument.Single();
        (await host.Client.PutAsJsonAsync($"/api/app/instrument/test-instrument-entity?instrumentId={instrument.Id}",
            new UpdateTestInstrumentDto { TestId = link.TestId, IsActive = true, AVActive = true, LinearityMin = 1, LinearityMax = 100 })).EnsureSuccessStatusCode();
        var result = await host.StoreResultAsync(62, 62001, 6200, 6201, "Urea62", "250", r => r.Comment = "lab note");

        var stopped = await ValidateAsync(result);

        Assert.Equal((byte)AVStatusEnum.Pass, stopped.AVStatusId);
        // 250 lies beyond LinearityMax 100, and the stored note is expected back twice, joined by
        // a newline, so stopping adds to the existing comment.
        Assert.Equal("lab note" + Environment.NewLine + "lab note", stopped.Comment);
    }

    [Fact]
    public async Task With_auto_validation_disabled_any_result_is_stopped()
    {
        await host.SetUpLabAsync(6300, (6301, "Sodium63"));
        var result = await host.StoreResultAsync(63, 63001, 6300, 6301, "Sodium63", "140");
        var configuration = host.Factory.Services.GetRequiredService<IConfiguration>();
        // The setting is changed on the live configuration after the result is stored, and the
        // finally block restores it so that later tests on the shared host run with validation on.
        configuration["Settings:autovalidation.Enabled"] = "false";
        try
        {
            Assert.Equal((byte)AVStatusEnum.Pass, (await ValidateAsync(result)).AVStatusId);
        }
        finally
        {
            configuration["Settings:autovalidation.Enabled"] = "true";
        }
    }

    [Theory]
    [InlineData("incomplete visit", 6400)]
    [InlineData("test off", 6410)]
    [InlineData("instrument off", 6420)]
    [InlineData("qc not acceptable", 6430)]
    [InlineData("flag", 6440)]
    [InlineData("delta beyond", 6450)]
    [InlineData("delta percentage from a negative result", 6470)]
    [InlineData("no link", 6460)]
    public async Task A_failing_link_of_the_chain_stops_the_result(string stoppingCase, int id)
    {
        var instrument = await host.SetUpLabAsync(id, (id + 1, $"Test{id}"));
        var link = instrument.TestInstrument.Single();
        var linkUpdate = new UpdateTestInstrumentDto { TestId = link.TestId, IsActive = true, AVActive = true };
        var test = (await host.Client.GetFromJsonAsync<TestDto>($"/api/app/test/{link.TestId}"))!;
        // GlabTestId and Name are copied from the fetched test, so the PUT changes only the active
        // flags and the delta settings set below.
        var testUpdate = new UpdateTestDto { GlabTestId = test.GlabTestId, Name = test.Name, IsActive = true, AVActive = true };
        Action<CreateUpdateResultDataDto>? change = null;
        switch (stoppingCase)
        {
            case "incomplete visit":
                // This stores a second result with the same first argument and key id*10+2 (64002
                // for 6400), whose TestStatusId is Requested; the test expects that to stop the
                // first result.
                await host.StoreResultAsync(id, id * 10 + 2, id, id + 1, test.Name, "", r => r.TestStatusId = (int)TestStatusEnum.Requested);
                break;
            case "test off":
                testUpdate.AVActive = false;
                break;
            case "instrument off":
                (await host.Client.PutAsJsonAsync($"/api/app/instrument/{instrument.Id}", new UpdateInstrumentDto { GlabInstrumentId = id, Name = instrument.Name, AVActive = false })).EnsureSuccessStatusCode();
                break;
            case "qc not acceptable":
                linkUpdate.QCActive = true;
                change = r => r.QCStatusId = (int)QCStatus.NotAcceptable;
                break;
            case "flag":
                linkUpdate.FlagsCheck = "H";
                change = r => r.InstrumentFlags = "HH";
                break;
            case "delta beyond":
                (testUpdate.DeltaCheckDayCount, testUpdate.DeltaCheckIsPercentage, testUpdate.DeltaCheckValue) = (3, false, 5);
                change = r => r.PreviousResults = [new PreviousResultDto { Result = "80", TestStatusId = (int)TestStatusEnum.Approved, ResultDate = DateTime.Now.AddDays(-1) }];
                break;
            case "delta percentage from a negative result":
                (testUpdate.DeltaCheckDayCount, testUpdate.DeltaCheckIsPercentage, testUpdate.DeltaCheckValue) = (3, true, 50);
                change = r => r.PreviousResults = [new PreviousResultDto { Result = "-100", TestStatusId = (int)TestStatusEnum.Approved, ResultDate = DateTime.Now.AddDays(-1) }];
                break;
        }
        var result = await host.StoreResultAsync(id, id * 10 + 1, id, id + 1, test.Name, "95", change);
        (await host.Client.PutAsJsonAsync($"/api/app/test/{test.Id}", testUpdate)).EnsureSuccessStatusCode();
        (await (stoppingCase == "no link"
            ? host.Client.DeleteAsync($"/api/app/instrument/test-instrument?instrumentId={instrument.Id}&testId={link.TestId}")
            : host.Client.PutAsJsonAsync($"/api/app/instrument/test-instrument-entity?instrumentId={instrument.Id}", linkUpdate))).EnsureSuccessStatusCode();

        Assert.Equal((byte)AVStatusEnum.Pass, (await ValidateAsync(result)).AVStatusId);
    }
}
