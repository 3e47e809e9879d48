/*
 * Pins down how RuntimeHelper and TypeNameProvider find assemblies and types by name, using this
 * assembly's Note types.
 */
using System.Linq;
using Core.RabbitMQBus.IocHelper;
using Xunit;

namespace Core.RabbitMQBus.Tests
{
    public class IocHelperTests
    {
        [Fact]
        public void RuntimeHelperFindsProjectAssembliesAndTypes()
        {
            var names = RuntimeHelper.GetAllAssemblies().Select(a => a.GetName().Name).ToList();

            Assert.Contains("Core.RabbitMQBus", names);
            Assert.Contains("Core.RabbitMQBus.Tests", names);
            // Package assemblies such as the RabbitMQ client are expected to be left out of the
            // scan.
            Assert.DoesNotContain("RabbitMQ.Client", names);
            Assert.Equal(typeof(IocHelperTests).Assembly, RuntimeHelper.GetAssembly("Core.RabbitMQBus.Tests"));
            Assert.Contains(typeof(RuntimeHelper), RuntimeHelper.GetTypesByAssembly("Core.RabbitMQBus"));
            // GetImplementType takes a class name and an interface. The abstract BaseNoteService
            // implements INoteService but is expected to yield null.
            Assert.Equal(typeof(NoteService), RuntimeHelper.GetImplementType("NoteService", typeof(INoteService)));
            Assert.Null(RuntimeHelper.GetImplementType("BaseNoteService", typeof(INoteService)));
        }

        [Fact]
        public void TypeNameProviderFindsDomainTypesBySimpleName()
        {
            // Order is found although it lives in the example's Conference.Domain assembly. An
            // unknown name gives null rather than throwing.
            Assert.Equal(typeof(Conference.Domain.Order), TypeNameProvider.GetType("Order"));
            Assert.Null(TypeNameProvider.GetType("NoSuchType"));
        }
    }
}
