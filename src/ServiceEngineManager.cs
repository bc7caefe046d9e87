/*
 * Builds the activity dispatchers and memory-mapped services listed in an XML config file, once,
 * when the type is first used. The static constructor creates the single instance. Its private
 * constructor resolves the config path against the executable path, deserializes the file and
 * fills both lists with the enabled entries. Each entry is built by reflection from a type name,
 * or as a default service. If the file is missing, both lists stay null until
 * AddNewDefaultMemoryMappedService creates the service list.
 */
using System;
using System.Collections.Generic;
using VALRELIO.Services.AccessGate.Common.ActivityEngine;
using VALRELIO.Services.AccessGate.Common;
using System.IO;
using System.Reflection;
using VALRELIO.Services.AccessGate.Common.MemoryMappedFileService;

namespace VALRELIO.Services.AccessGate.Common
{
    public class ServiceEngineManager
    {
        private static readonly ServiceEngineManager instance;

        /// <summary>
        /// The runtime runs this once, before Instance is first read; any exception thrown while
        /// reading the config surfaces as a TypeInitializationException.
        /// </summary>
        static ServiceEngineManager()
        {
            instance = new ServiceEngineManager();
        }

        public static ServiceEngineManager Instance
        {
            get { return instance; }
        }

        public List<IActivityDispatcher> ActivityDispatchers
        {
            get;
            private set;
        }

        public List<MemoryMappedService> MemoryMappedAppServices
        {
            get;
            private set;
        }

        private ServiceEngineManager()
        {
            string configPath = ConfigConstString.ServiceEngineConfig;
            if (string.IsNullOrEmpty(configPath))
            {
                // With no configured name, the fallback is ServiceEngine.Config in the executable
                // folder, joined with a forward slash.
                configPath = string.Format("{0}/ServiceEngine.Config", ConfigConstString.ExecutablePath);
            }
            else
            {
                // Path.Combine returns configPath unchanged when it is rooted, so an absolute
                // configured path is used as is.
                configPath = Path.Combine(ConfigConstString.ExecutablePath, configPath);
            }
            if (!File.Exists(configPath))
            {
                // Returning here leaves ActivityDispatchers and MemoryMappedAppServices null, so
                // callers must allow for null.
                return;
            }
            var configInfo = Xml.XmlFileDeserialize<ServiceEngineConfig>(configPath);

            //activity subscriber
            var dispatchers = new List<IActivityDispatcher>();
            if (configInfo.ActivitySubscribers != null)
            {
                foreach (var subscriberConfig in configInfo.ActivitySubscribers)
                {
                    // Disabled entries are skipped, and dispatchers keep the order they have in
                    // the file.
                    if (subscriberConfig.Enabled)
                    {
                        dispatchers.Add(BuildDispatcher(subscriberConfig));
                    }
                }
            }
            ActivityDispatchers = dispatchers;

            //memorymapped service
            var memoryMappedAppServices = new List<MemoryMappedService>();
            if (configInfo.MemoryMappedAppServices != null)
            {
                foreach (var memoryMappedAppService in configInfo.MemoryMappedAppServices)
                {
                    if (memoryMappedAppService.Enabled)
                    {
                        memoryMappedAppServices.Add(BuildMemoryMappedAppService(memoryMappedAppService));
                    }
                }
            }
            MemoryMappedAppServices = memoryMappedAppServices;
        }

        /// <summary>
        /// Appends a default service and returns the live list itself, creating the list first when
        /// no config file was found.
        /// </summary>
        public List<MemoryMappedService> AddNewDefaultMemoryMappedService(string serviceName, string run, string param)
        {
            if (MemoryMappedAppServices == null)
            {
                MemoryMappedAppServices = new List<MemoryMappedService>();
            }
            MemoryMappedAppServices.Add(new DefaultMemoryMappedService(serviceName, run, param, ConfigConstString.PlatId, ConfigConstString.ApplicationPlatCode));
            return MemoryMappedAppServices;
        }

        private IActivityDispatcher BuildDispatcher(ActivitySubscriberConfig subscriberConfig)
        {
            // The implementing type must expose a public constructor taking exactly one
            // ActivitySubscriberConfig.
            Type dispatcherType = Type.GetType(subscriberConfig.ImpType);
            ConstructorInfo ctorInfo = dispatcherType.GetConstructor(new Type[] { typeof(ActivitySubscriberConfig) });
            return (IActivityDispatcher)ctorInfo.Invoke(new object[] { subscriberConfig });
        }

        private MemoryMappedService BuildMemoryMappedAppService(MemoryMappedAppService memoryMappedAppService)
        {
            // An empty type name selects DefaultMemoryMappedService.
            if (string.IsNullOrEmpty(memoryMappedAppService.MemoryMappedServiceType))
            {
                return new DefaultMemoryMappedService(memoryMappedAppService, ConfigConstString.PlatId, ConfigConstString.ApplicationPlatCode);
            }
            Type serviceType = Type.GetType(memoryMappedAppService.MemoryMappedServiceType);
            // A custom type needs a public constructor with the parameters
            // (MemoryMappedAppService, int, string), which receives PlatId and ApplicationPlatCode
            // in that order.
            ConstructorInfo ctorInfo = serviceType.GetConstructor(new Type[] { typeof(MemoryMappedAppService), typeof(int), typeof(string) });
            return (MemoryMappedService)ctorInfo.Invoke(new object[] { memoryMappedAppService, ConfigConstString.PlatId, ConfigConstString.ApplicationPlatCode });
        }
    }
}
