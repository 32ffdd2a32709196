/*
 * Registers AutoMapper maps between API models and database entities, and between protocol
 * extender classes and the database Extender. Maps from API models into entities ignore Id, so a
 * model never overwrites an entity's key. The BaseKvmExtender-to-entity map copies the channel
 * flags and access mode into a nested Settings object. Each entity-to-protocol map does the
 * reverse for one concrete extender type and wraps the entity Id in an ExtenderId. None of this
 * takes effect until the profile is loaded into an AutoMapper configuration.
 */
using AutoMapper;
using Database.Model;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.Classes.Extender.FlexLine;
using KVM.Protocol.Classes.Extender.GateWay2Go;
using KVM.Protocol.Classes.Extender.MC_Scalable.MC;
using KVM.Protocol.Classes.Extender.MC_Scalable.Scalable;
using KVM.Protocol.Classes.Extender.MX;
using KVM.Protocol.Classes.Extender.UVX;

namespace API.Helpers.AutoMappers
{
    public class AutoMapperProfiles : Profile
    {
        public AutoMapperProfiles()
        {
            // Both directions use plain name matching with no ignored members, so Id copies both
            // ways, unlike the user, group and scenario maps.
            CreateMap<Models.Extenders.Extender, Database.Model.Extender>();
            CreateMap<Database.Model.Extender, Models.Extenders.Extender>();

            // Ignoring Id keeps an existing entity's key when mapping onto it, and leaves a new
            // entity's key at its default for the database to assign.
            CreateMap<Models.Users.User, Database.Model.User>()
                .ForMember(x => x.Id, opt => opt.Ignore());
            CreateMap<Database.Model.User, Models.Users.User>();

            CreateMap<Models.Groups.Group, Database.Model.Group>()
                .ForMember(x => x.Id, opt => opt.Ignore());
            CreateMap<Database.Model.Group, Models.Groups.Group>();

            // AfterMap runs after convention mapping, so the defaults and Settings values set here
            // replace whatever the name-based step produced.
            CreateMap<BaseKvmExtender, Database.Model.Extender>()
                .AfterMap((src, dest) =>
                {
                    // A null name becomes "NoName"; an empty string is kept as it is.
                    if (dest.Name == null)
                        dest.Name = "NoName";
                    // Settings is created when missing so that the copies below never write
                    // through a null reference.
                    if (dest.Settings == null)
                        dest.Settings = new Database.Model.Settings();

                    dest.Settings.ConnectChanelAudio = src.ConnectChanelAudio;
                    dest.Settings.ConnectChanelSerial = src.ConnectChanelSerial;
                    dest.Settings.ConnectChanelUSB2 = src.ConnectChanelUSB2;
                    dest.Settings.ConnectChanelUSBHID = src.ConnectChanelUSBHID;
                    dest.Settings.ConnectChanelVideo = src.ConnectChanelVideo;
                    dest.Settings.ConnectChanelVideo1 = src.ConnectChanelVideo1;
                    // The enum is stored as its underlying int; the reverse maps cast it back, and
                    // a C# cast accepts any int, defined or not.
                    dest.Settings.AccessMode = (int)src.AccessMode;
                });                

            // Every entity-to-protocol map reads src.Settings without a null check, so the entity
            // must be loaded with Settings, or mapping throws a NullReferenceException.
            CreateMap<Database.Model.Extender, UVXKvmExtender>()
                .AfterMap((src, dest) =>
                {
                    // A new ExtenderId is built on each mapping and holds the entity's Id as its
                    // Value.
                    dest.ExtenderID = new ExtenderId() { Value = src.Id };
                    dest.ConnectChanelAudio = src.Settings.ConnectChanelAudio;
                    dest.ConnectChanelSerial = src.Settings.ConnectChanelSerial;
                    dest.ConnectChanelUSB2 = src.Settings.ConnectChanelUSB2;
                    dest.ConnectChanelUSBHID = src.Settings.ConnectChanelUSBHID;
                    dest.ConnectChanelVideo = src.Settings.ConnectChanelVideo;
                    dest.ConnectChanelVideo1 = src.Settings.ConnectChanelVideo1;
                    dest.AccessMode = (KVM.Protocol.EnumCollection.AccessModes)src.Settings.AccessMode;
                });

            // This AfterMap body is the same as the UVX one. AutoMapper selects a map by its
            // source and destination pair, so each concrete destination type gets its own
            // registration.
            CreateMap<Database.Model.Extender, MCKvmExtender>()
                .AfterMap((src, dest) =>
                {
                    dest.ExtenderID = new ExtenderId() { Value = src.Id };
                    dest.ConnectChanelAudio = src.Settings.ConnectChanelAudio;
                    dest.ConnectChanelSerial = src.Settings.ConnectChanelSerial;
                    dest.ConnectChanelUSB2 = src.Settings.ConnectChanelUSB2;
                    dest.ConnectChanelUSBHID = src.Settings.ConnectChanelUSBHID;
                    dest.ConnectChanelVideo = src.Settings.ConnectChanelVideo;
                    dest.ConnectChanelVideo1 = src.Settings.ConnectChanelVideo1;
                    dest.AccessMode = (KVM.Protocol.EnumCollection.AccessModes)src.Settings.AccessMode;
                });

            // Same body as the UVX map, registered for SCKvmExtender destinations.
            CreateMap<Database.Model.Extender, SCKvmExtender>()
                .AfterMap((src, dest) =>
                {
                    dest.ExtenderID = new ExtenderId() { Value = src.Id };
                    dest.ConnectChanelAudio = src.Settings.ConnectChanelAudio;
                    dest.ConnectChanelSerial = src.Settings.ConnectChanelSerial;
                    dest.ConnectChanelUSB2 = src.Settings.ConnectChanelUSB2;
                    dest.ConnectChanelUSBHID = src.Settings.ConnectChanelUSBHID;
                    dest.ConnectChanelVideo = src.Settings.ConnectChanelVideo;
                    dest.ConnectChanelVideo1 = src.Settings.ConnectChanelVideo1;
                    dest.AccessMode = (KVM.Protocol.EnumCollection.AccessModes)src.Settings.AccessMode;
                });

            // Same body as the UVX map, registered for the BaseFlexKvmExtender destination type.
            CreateMap<Database.Model.Extender, BaseFlexKvmExtender>()
                .AfterMap((src, dest) =>
                {
                    dest.ExtenderID = new ExtenderId() { Value = src.Id };
                    dest.ConnectChanelAudio = src.Settings.ConnectChanelAudio;
                    dest.ConnectChanelSerial = src.Settings.ConnectChanelSerial;
                    dest.ConnectChanelUSB2 = src.Settings.ConnectChanelUSB2;
                    dest.ConnectChanelUSBHID = src.Settings.ConnectChanelUSBHID;
                    dest.ConnectChanelVideo = src.Settings.ConnectChanelVideo;
                    dest.ConnectChanelVideo1 = src.Settings.ConnectChanelVideo1;
                    dest.AccessMode = (KVM.Protocol.EnumCollection.AccessModes)src.Settings.AccessMode;
                });

            // Same body as the UVX map, registered for the BaseEasyKvmExtender destination type.
            CreateMap<Database.Model.Extender, BaseEasyKvmExtender>()
                .AfterMap((src, dest) =>
                {
                    dest.ExtenderID = new ExtenderId() { Value = src.Id };
                    dest.ConnectChanelAudio = src.Settings.ConnectChanelAudio;
                    dest.ConnectChanelSerial = src.Settings.ConnectChanelSerial;
                    dest.ConnectChanelUSB2 = src.Settings.ConnectChanelUSB2;
                    dest.ConnectChanelUSBHID = src.Settings.ConnectChanelUSBHID;
                    dest.ConnectChanelVideo = src.Settings.ConnectChanelVideo;
                    dest.ConnectChanelVideo1 = src.Settings.ConnectChanelVideo1;
                    dest.AccessMode = (KVM.Protocol.EnumCollection.AccessModes)src.Settings.AccessMode;
                });

            // Same body as the UVX map, registered for BaseGateway2Go destinations.
            CreateMap<Database.Model.Extender, BaseGateway2Go>()
                .AfterMap((src, dest) =>
                {
                    dest.ExtenderID = new ExtenderId() { Value = src.Id };
                    dest.ConnectChanelAudio = src.Settings.ConnectChanelAudio;
                    dest.ConnectChanelSerial = src.Settings.ConnectChanelSerial;
                    dest.ConnectChanelUSB2 = src.Settings.ConnectChanelUSB2;
                    dest.ConnectChanelUSBHID = src.Settings.ConnectChanelUSBHID;
                    dest.ConnectChanelVideo = src.Settings.ConnectChanelVideo;
                    dest.ConnectChanelVideo1 = src.Settings.ConnectChanelVideo1;
                    dest.AccessMode = (KVM.Protocol.EnumCollection.AccessModes)src.Settings.AccessMode;
                });

            // The remote and local MX extender types each need their own map, although both bodies
            // are the same.
            CreateMap<Database.Model.Extender, MXKvmRemoteExtender>()
                .AfterMap((src, dest) =>
                {
                    dest.ExtenderID = new ExtenderId() { Value = src.Id };
                    dest.ConnectChanelAudio = src.Settings.ConnectChanelAudio;
                    dest.ConnectChanelSerial = src.Settings.ConnectChanelSerial;
                    dest.ConnectChanelUSB2 = src.Settings.ConnectChanelUSB2;
                    dest.ConnectChanelUSBHID = src.Settings.ConnectChanelUSBHID;
                    dest.ConnectChanelVideo = src.Settings.ConnectChanelVideo;
                    dest.ConnectChanelVideo1 = src.Settings.ConnectChanelVideo1;
                    dest.AccessMode = (KVM.Protocol.EnumCollection.AccessModes)src.Settings.AccessMode;
                });

            CreateMap<Database.Model.Extender, MXKvmLocalExtender>()
                .AfterMap((src, dest) =>
                {
                    dest.ExtenderID = new ExtenderId() { Value = src.Id };
                    dest.ConnectChanelAudio = src.Settings.ConnectChanelAudio;
                    dest.ConnectChanelSerial = src.Settings.ConnectChanelSerial;
                    dest.ConnectChanelUSB2 = src.Settings.ConnectChanelUSB2;
                    dest.ConnectChanelUSBHID = src.Settings.ConnectChanelUSBHID;
                    dest.ConnectChanelVideo = src.Settings.ConnectChanelVideo;
                    dest.ConnectChanelVideo1 = src.Settings.ConnectChanelVideo1;
                    dest.AccessMode = (KVM.Protocol.EnumCollection.AccessModes)src.Settings.AccessMode;
                });

            // As with users and groups, Id is ignored toward the entity so scenario keys stay
            // under database control, while reading back copies Id out.
            CreateMap<Models.JsonScenario, Database.Model.Scenario>()
                .ForMember(x => x.Id, opt => opt.Ignore());
            CreateMap<Database.Model.Scenario, Models.JsonScenario>();

            // Connection maps follow the same rule: Id is ignored inbound and copied outbound.
            CreateMap<Models.ScenarioConnection, Database.Model.Connection>()
                .ForMember(x => x.Id, opt => opt.Ignore());
            CreateMap<Database.Model.Connection, Models.ScenarioConnection>();
        }
    }
}
