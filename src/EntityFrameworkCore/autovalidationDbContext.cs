/*
 * Defines the database model: table names, the lab-system ids used as alternate keys, the
 * instrument-test link table and how list-valued columns are stored. Instruments load with their
 * test links and each link with its test, because those navigations are auto-included in every
 * query. Sandbox records likewise load their test and instrument.
 */
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.Rule;
using gardenor.lims.autovalidation.SandBox;
using gardenor.lims.autovalidation.Test;
using gardenor.lims.autovalidation.TestInstrument;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Newtonsoft.Json;
using Volo.Abp.EntityFrameworkCore;

namespace gardenor.lims.autovalidation.EntityFrameworkCore;

public class autovalidationDbContext : AbpDbContext<autovalidationDbContext>
{
    public DbSet<TestEntity> Tests { get; set; } = default!;
    public DbSet<InstrumentEntity> Instruments { get; set; } = default!;
    public DbSet<RuleEntity> Rules { get; set; } = default!;
    public DbSet<ResultDataEntity> ResultData { get; set; } = default!;
    public DbSet<SandBoxEntity> SandBox { get; set; } = default!;

    public autovalidationDbContext(DbContextOptions<autovalidationDbContext> options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);

        builder.Entity<TestEntity>(b =>
        {
            b.ToTable("Tests");
            // GlabTestId becomes unique and can serve as a principal key, which the sandbox
            // relation below relies on.
            b.HasAlternateKey(x => x.GlabTestId);
        });

        builder.Entity<InstrumentEntity>(b =>
        {
            b.ToTable("Instruments");
            b.HasAlternateKey(x => x.GlabInstrumentId);
            b.HasMany(x => x.TestInstrumentCollection).WithOne().HasForeignKey(x => x.InstrumentId);
            // Because of auto-inclusion, code that loads an instrument sees its links without an
            // explicit Include. InstrumentManager relies on this when it loads an instrument
            // through GetAsync.
            b.Navigation(x => x.TestInstrumentCollection).AutoInclude();
        });

        builder.Entity<TestInstrumentEntity>(b =>
        {
            b.ToTable("TestInstruments");
            // The composite key allows one link per pair of instrument and test.
            b.HasKey(x => new { x.InstrumentId, x.TestId });
            b.HasOne(x => x.Test).WithMany().HasForeignKey(x => x.TestId);
            b.Navigation(x => x.Test).AutoInclude();
        });

        builder.Entity<RuleEntity>(b =>
        {
            b.ToTable("Rules");
            // AffectedTests is stored as a primitive collection in one column and can still be
            // queried with Any and Contains, as the rule repository does.
            b.PrimitiveCollection(x => x.AffectedTests);
        });

        builder.Entity<ResultDataEntity>(b =>
        {
            b.ToTable("ResultData");
            // PreviousResults is saved as a JSON string, and a stored JSON null reads back as an
            // empty list. The comparer compares serialized JSON and snapshots a deep copy, so a
            // change to items inside the list is detected on save.
            ConvertPreviousResults(b.Property(x => x.PreviousResults));
        });

        builder.Entity<SandBoxEntity>(b =>
        {
            b.ToTable("SandBox");
            ConvertPreviousResults(b.Property(x => x.PreviousResults));
            // Sandbox rows refer to tests and instruments by their lab-system ids, not by Guid, so
            // the principal keys are the alternate keys set above.
            b.HasOne(x => x.Test).WithMany().HasForeignKey(x => x.TestId).HasPrincipalKey(x => x.GlabTestId);
            b.HasOne(x => x.Instrument).WithMany().HasForeignKey(x => x.InstrumentId).HasPrincipalKey(x => x.GlabInstrumentId);
            b.Navigation(x => x.Test).AutoInclude();
            b.Navigation(x => x.Instrument).AutoInclude();
        });
    }

    /// <summary>Previous results are kept as JSON in one column.</summary>
    private static void ConvertPreviousResults(Microsoft.EntityFrameworkCore.Metadata.Builders.PropertyBuilder<List<PreviousResult>> property) =>
        property.HasConversion(
            v => JsonConvert.SerializeObject(v),
            v => JsonConvert.DeserializeObject<List<PreviousResult>>(v) ?? new List<PreviousResult>(),
            new ValueComparer<List<PreviousResult>>(
                (a, b) => JsonConvert.SerializeObject(a) == JsonConvert.SerializeObject(b),
                v => JsonConvert.SerializeObject(v).GetHashCode(),
                v => JsonConvert.DeserializeObject<List<PreviousResult>>(JsonConvert.SerializeObject(v))!));
}
