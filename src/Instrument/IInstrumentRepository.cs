using System.Linq.Expressions;
using Volo.Abp.Domain.Repositories;

namespace gardenor.lims.autovalidation.Instrument;

public interface IInstrumentRepository : IRepository<InstrumentEntity, Guid>
{
    /// <summary>Instruments with the given details loaded, read without change tracking.</summary>
    Task<IQueryable<InstrumentEntity>> WithDetailsAsNoTrackingAsync(params Expression<Func<InstrumentEntity, object>>[] propertySelectors);
}
