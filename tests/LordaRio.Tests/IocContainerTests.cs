/*
 * IocContainer keeps the first Windsor container it is given: a later SetContainer returns true,
 * yet GetContainer still yields the first.
 */
using Castle.Windsor;
using ElviDex.Public.Container;
using Xunit;

namespace LordaRio.Tests
{
	public class IocContainerTests
	{
		[Fact]
		public void TheFirstContainerOfferedStaysShared()
		{
			var ioc = new IocContainer();
			ioc.SetContainer(new WindsorContainer());
			var shared = ioc.GetContainer();

			Assert.True(ioc.SetContainer(new WindsorContainer()));
			Assert.Same(shared, ioc.GetContainer());
		}
	}
}
