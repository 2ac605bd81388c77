using Castle.Windsor;

namespace ElviDex.Public.Container
{
    /// <summary>
    /// The one Windsor container shared by the ElviDex libraries and the plug-ins that use them
    /// </summary>
    public interface IIocContainer
    {
        /// <summary>Offers a container for sharing; true when the caller is to take GetContainer() from now on</summary>
        bool SetContainer(IWindsorContainer container);

        /// <summary>The shared container</summary>
        IWindsorContainer GetContainer();
    }

    public class IocContainer : IIocContainer
    {
        /// <summary>
        /// Static, so every IocContainer instance shares the one container.
        /// </summary>
        private static IWindsorContainer sharedContainer;

        public bool SetContainer(IWindsorContainer container)
        {
            // A different container already shared wins: it is kept, and true tells the caller to
            // use GetContainer(). Offering the same one again returns false.
            if (sharedContainer != null && sharedContainer != container)
                return true;
            sharedContainer = container;
            return false;
        }

        public IWindsorContainer GetContainer()
        {
            return sharedContainer;
        }
    }
}
