// Stand-in for the reporting host's service containers: the document viewer's and the query
// builder's containers register into one registry, and the host builds each registered class
// through its public constructor, resolving every parameter the same way.
namespace DevExpress.XtraReports.Web.WebDocumentViewer {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.ExceptionServices;
    using DevExpress.DataAccess.Web;
    using DevExpress.XtraReports.Native.Interaction;

    public static class DefaultWebDocumentViewerContainer {
        class Registration {
            public Type ImplementationType;
            public bool IsSingleton;
            public object Instance;
        }

        static readonly Dictionary<Type, Registration> registrations = new Dictionary<Type, Registration>();

        static DefaultWebDocumentViewerContainer() {
            RegisterSingleton<WebDocumentViewerOperationLogger, WebDocumentViewerOperationLogger>();
            RegisterSingleton<IConnectionProviderFactory, StubConnectionProviderFactory>();
        }

        public static void Register<TService, TImplementation>() where TImplementation : TService {
            Add(typeof(TService), new Registration { ImplementationType = typeof(TImplementation) });
        }

        public static void RegisterSingleton<TService, TImplementation>() where TImplementation : TService {
            Add(typeof(TService), new Registration { ImplementationType = typeof(TImplementation), IsSingleton = true });
        }

        public static void RegisterSingleton<TService>(TService instance) {
            Add(typeof(TService), new Registration { IsSingleton = true, Instance = instance });
        }

        public static TService Resolve<TService>() {
            return (TService)Resolve(typeof(TService));
        }

        static void Add(Type serviceType, Registration registration) {
            lock(registrations) {
                registrations[serviceType] = registration;
            }
        }

        static object Resolve(Type serviceType) {
            lock(registrations) {
                Registration registration;
                if(!registrations.TryGetValue(serviceType, out registration)) {
                    throw new InvalidOperationException("No service is registered for " + serviceType.FullName);
                }
                if(registration.Instance != null) {
                    return registration.Instance;
                }
                var constructor = registration.ImplementationType.GetConstructors().OrderByDescending(x => x.GetParameters().Length).First();
                var arguments = constructor.GetParameters().Select(x => Resolve(x.ParameterType)).ToArray();
                object instance;
                try {
                    instance = constructor.Invoke(arguments);
                } catch(TargetInvocationException e) {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
                if(registration.IsSingleton) {
                    registration.Instance = instance;
                }
                return instance;
            }
        }
    }
}

namespace DevExpress.XtraReports.Web.QueryBuilder {
    using DevExpress.XtraReports.Web.WebDocumentViewer;

    public static class DefaultQueryBuilderContainer {
        public static void RegisterSingleton<TService, TImplementation>() where TImplementation : TService {
            DefaultWebDocumentViewerContainer.RegisterSingleton<TService, TImplementation>();
        }
    }
}
