/*
 * Defines the AutoMapper mappings between instrument, test, test-instrument, rule, result-data and
 * sandbox entities, their DTOs and incoming event args, plus the dropdown option DTOs. Most maps
 * copy members with matching names. The explicit rules cover renamed id fields, ignored members,
 * constructor-based creation and null-safe name lookups.
 */
using AutoMapper;
using gardenor.lims.autovalidation.av.EventArgs;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.PagedResultToSelectTwo;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.Rule;
using gardenor.lims.autovalidation.SandBox;
using gardenor.lims.autovalidation.Test;
using gardenor.lims.autovalidation.TestInstrument;
using System;
using Volo.Abp.AutoMapper;

namespace gardenor.lims.autovalidation;

public class autovalidationApplicationAutoMapperProfile : Profile
{
    public autovalidationApplicationAutoMapperProfile()
    {

        // The entity's TestInstrumentCollection is copied into the DTO's TestInstrument member
        // because the two names differ and would not be matched.
        CreateMap<InstrumentEntity, InstrumentDto>().ForMember(x => x.TestInstrument, opt => opt.MapFrom(x => x.TestInstrumentCollection));
        CreateMap<InstrumentEntity, CreateInstrumentDto>();
        // TestInstrumentDtos is ignored, so it is left as the destination already has it rather
        // than filled by name matching.
        CreateMap<InstrumentDto, UpdateInstrumentDto>().ForMember(dest => dest.TestInstrumentDtos, opt => opt.Ignore());
        // Event args carry the external id as InstrumentId, which lands in GlabInstrumentId. The
        // test maps below follow the same TestId to GlabTestId pattern.
        CreateMap<AddInstrumentEventArgs, CreateInstrumentDto>().ForMember(dest => dest.GlabInstrumentId, opt => opt.MapFrom(src => src.InstrumentId));
        CreateMap<EditInstrumentEventArgs, UpdateInstrumentDto>().ForMember(dest => dest.GlabInstrumentId, opt => opt.MapFrom(src => src.InstrumentId));

        CreateMap<TestEntity, TestDto>();
        CreateMap<CreateTestDto, TestEntity>();
        CreateMap<TestEntity, CreateTestDto>();
        CreateMap<AddTestEventArgs, CreateTestDto>().ForMember(dest => dest.GlabTestId, opt => opt.MapFrom(src => src.TestId));
        CreateMap<EditTestEventArgs, UpdateTestDto>().ForMember(dest => dest.GlabTestId, opt => opt.MapFrom(src => src.TestId));
        CreateMap<TestDto, UpdateTestDto>();

        CreateMap<TestInstrumentEntity, TestInstrumentDto>();
        CreateMap<TestInstrumentEntity, CreateTestInstrumentDto>();
        // The entity is created through its constructor, here with only TestId. The remaining
        // members are then mapped by name.
        CreateMap<UpdateTestInstrumentDto, TestInstrumentEntity>()
              .ConstructUsing((source, context) => new TestInstrumentEntity(source.TestId));

        // This map passes both InstrumentId and TestId to the constructor, unlike the update-DTO
        // map above.
        CreateMap<TestInstrumentDto, TestInstrumentEntity>()
         .ConstructUsing((source, context) => new TestInstrumentEntity(source.InstrumentId, source.TestId));
        CreateMap<TestInstrumentDto, UpdateTestInstrumentDto>();

        
        
        CreateMap<RuleEntity, RuleDto>().ReverseMap();
        CreateMap<CreateUpdateRuleDto, RuleEntity>();


        CreateMap<ResultDataEntity, ResultDataDto>().ReverseMap();
        CreateMap <CreateUpdateResultDataDto, ResultDataEntity>().ReverseMap();
        CreateMap<ResultDataEventArgs, ReceiveResultDataDto>();
        CreateMap<ReceiveResultDataDto, CreateUpdateResultDataDto>();
        CreateMap<PreviousResult, PreviousResultDto>().ReverseMap();


        CreateMap<InstrumentEntity, SelectTwoDto<Guid>>().ForMember(dest => dest.Text, opt => opt.MapFrom(src => src.Name));
        CreateMap<TestEntity, SelectTwoDto<Guid>>().ForMember(dest => dest.Text, opt => opt.MapFrom(src => src.Name));
        // The option's int id comes from GlabTestId via the constructor. Id is ignored afterwards
        // so member mapping cannot overwrite that value.
        CreateMap<TestEntity, SelectTwoDto<int>>()
            .ConstructUsing((source, context) => new SelectTwoDto<int>(source.GlabTestId))
                .ForMember(dest => dest.Text, opt => opt.MapFrom(src => src.Name))
                .ForMember(dest => dest.Id, src => src.Ignore());

        // A missing Test or Instrument gives an empty name instead of a null dereference.
        // ReverseMap also registers the SandBoxDto to SandBoxEntity direction.
        CreateMap<SandBoxEntity, SandBoxDto>()
            .ForMember(dest => dest.TestName, opt => opt.MapFrom(src => src.Test != null ? src.Test.Name : ""))
            .ForMember(dest => dest.InstrumentName, opt => opt.MapFrom(src => src.Instrument != null ? src.Instrument.Name : ""))
            .ReverseMap();

        CreateMap<SandBoxPreviousResult, SandBoxPreviousResultDto>().ReverseMap();
        // Result data and sandbox records convert both ways by matching member names.
        CreateMap<ResultDataEntity, SandBoxEntity>().ReverseMap();

        // This works like the test option map above, but the int id is taken from
        // GlabInstrumentId.
        CreateMap<InstrumentEntity, SelectTwoDto<int>>()
            .ConstructUsing((source, context) => new SelectTwoDto<int>(source.GlabInstrumentId))
                .ForMember(dest => dest.Text, opt => opt.MapFrom(src => src.Name))
                .ForMember(dest => dest.Id, src => src.Ignore());

        CreateMap<ResultDataEventArgs, CreateUpdateResultDataDto>();
        CreateMap<RuleEntity,CreateUpdateRuleDto>().ReverseMap();


        
    }

}
