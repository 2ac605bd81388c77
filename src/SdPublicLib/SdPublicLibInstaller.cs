/*
 * Tells a Castle Windsor container to resolve IIocContainer with IocContainer, one instance by
 * Windsor's default singleton lifestyle.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace ElviDex.Public.Container
{
    /// <summary>
    /// Registers the shared container access of SdPublicLib
    /// </summary>
    public class SdPublicLibInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<IIocContainer>().ImplementedBy<IocContainer>());
        }
    }
}
