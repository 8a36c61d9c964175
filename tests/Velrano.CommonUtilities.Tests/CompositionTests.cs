/*
 * Checks that MEF imports are satisfied both by the static GlobalCompositionContainerManager and
 * by a CompositionContainerManager built over a given catalog. Greeter is exported as NonShared,
 * so each new composition creates a new instance. That lets the tests tell a repeated composition
 * from a fresh one.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using Velrano.CommonUtilities.ComponentModel;
using Xunit;

namespace Velrano.CommonUtilities.Tests
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class Greeter
    {
    }

    public class Consumer
    {
        [Import]
        public Greeter Greeter { get; set; }
    }

    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, so the shared global container is
    /// not used by two tests at once.
    /// </summary>
    [Collection("Composition")]
    public class CompositionTests
    {
        [Fact]
        public void GlobalContainer_ComposesTheCallersExportsOncePerObject()
        {
            var consumer = new Consumer();

            GlobalCompositionContainerManager.SatisfyImports(consumer);
            var first = consumer.Greeter;
            // A second SatisfyImports on the same object must keep the first Greeter. Disposing
            // the container makes the next object receive a new one.
            GlobalCompositionContainerManager.SatisfyImports(consumer);
            GlobalCompositionContainerManager.DisposeContainer();
            var next = new Consumer();
            GlobalCompositionContainerManager.SatisfyImports(next);

            Assert.NotNull(first);
            Assert.Same(first, consumer.Greeter);
            Assert.NotNull(next.Greeter);
            Assert.NotSame(first, next.Greeter);
        }

        [Fact]
        public void Manager_ComposesFromAGivenCatalog()
        {
            var consumer = new Consumer();
            using (var manager = new CompositionContainerManager(new TypeCatalog(typeof(Greeter))))
            {
                manager.SatisfyImports(consumer);
                Assert.Throws<ArgumentNullException>(() => manager.SatisfyImports(null));
            }

            Assert.NotNull(consumer.Greeter);
            // A catalog with no parts cannot satisfy the required import, so composition throws
            // CompositionException.
            using (var empty = new CompositionContainerManager(new TypeCatalog()))
                Assert.Throws<CompositionException>(() => empty.SatisfyImports(new Consumer()));
        }
    }
}
