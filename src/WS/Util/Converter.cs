/*
 * Lets Json.NET deserialize interface types: each converter answers for one interface and creates
 * its JSON class, which the serializer then fills as usual. RestRequestFactory installs the whole
 * array on its shared serializer.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Telmeria.WS.SysatiaType;
using Telmeria.WS.ApplicationsType;
using Telmeria.WS.SessionType;
using Telmeria.WS.TelmeriaCoreType;
using Telmeria.WS.TelmeriaGenericType;

namespace Telmeria.WS.Util
{
    /// <summary>
    /// Create ignores objectType and always returns a fresh TConcrete, so the JsonProperty
    /// attributes of the concrete class drive the mapping; the converter is only used for reading.
    /// </summary>
    class ConcreteTypeConverter<TInterface, TConcrete> : CustomCreationConverter<TInterface> where TConcrete : TInterface, new()
    {
        public override TInterface Create(Type objectType)
        {
            return new TConcrete();
        }
    }

    class Converter
    {
        /// <summary>
        /// One entry per interface; an interface-typed member with no entry here cannot be
        /// instantiated by Json.NET and makes deserialization fail.
        /// </summary>
        public static readonly JsonConverter[] Converters =
        {
new ConcreteTypeConverter<IPublicationParameters, JSONPublicationParameters>(), // Sysatia
new ConcreteTypeConverter<IGreeting, JSONGreeting>(), // Applications
new ConcreteTypeConverter<IQuotaStruct, JSONQuotaStruct>(), // Sysatia
new ConcreteTypeConverter<INichandle, JSONNichandle>(), // TelmeriaCore
new ConcreteTypeConverter<IPublishUrl, JSONPublishUrl>(), // Sysatia
new ConcreteTypeConverter<ISession, JSONSession>(), // Common
new ConcreteTypeConverter<INewSysatiaStruct, JSONNewSysatiaStruct>(), // Sysatia
new ConcreteTypeConverter<IContract, JSONContract>(), // Sysatia
new ConcreteTypeConverter<ITaskStruct, JSONTaskStruct>(), // TelmeriaGeneric
new ConcreteTypeConverter<IUserData, JSONUserData>(), // Sysatia
new ConcreteTypeConverter<ICommandStatus, JSONCommandStatus>(), // TelmeriaGeneric
new ConcreteTypeConverter<IPublicationInformations, JSONPublicationInformations>(), // Sysatia
new ConcreteTypeConverter<IOrderStruct, JSONOrderStruct>(), // Sysatia
new ConcreteTypeConverter<ISessionWithToken, JSONSessionWithToken>(), // Common
new ConcreteTypeConverter<ISysatiaFullStruct, JSONSysatiaFullStruct>(), // Sysatia
new ConcreteTypeConverter<ISysatiaStruct, JSONSysatiaStruct>(), // Sysatia
new ConcreteTypeConverter<ICredentialsStruct, JSONCredentialsStruct>() // Sysatia
};




    }
}
