/*
 * Drives SystemServer.ExecuteServerTask against proxy doubles. CreateSystem links the system, the
 * user profile, the server-task collection and a script entry whose path and type name point at
 * GreetingTask in this assembly. One test calls the [TaskExecute] method and checks both the
 * return value and the written-back ref argument. The other asks for an unmarked method and
 * expects a MissingMethodException to be returned, not thrown.
 */
using System;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using DordeLix.Pivotal.Engine.Server;
using DordeLix.Pivotal.Engine.Types.ServerTasks;
using Pivotal.Interop.Com;
using Xunit;

namespace DordeLix.Pivotal.Engine.Tests
{
    /// <summary>A server task of the test's own, loaded by name the way the business server names it.</summary>
    public class GreetingTask : ApplicationServerTask
    {
        /// <summary>
        /// The attribute is what lets ExecuteServerTask reach this protected method; Unmarked below
        /// has the same access but no attribute and is refused.
        /// </summary>
        [TaskExecute]
        protected string Greet(string name, ref int count)
        {
            // The increment travels back through the ref argument, so 41 becomes 42.
            count++;
            // The test expects "Hello World", so this branch also checks that the base class's
            // SystemServer was set before the call.
            return (SystemServer != null ? "Hello " : "No system, ") + name;
        }

        protected string Unmarked(string name)
        {
            return name;
        }
    }

    public class ServerTaskTests
    {
        [Fact]
        public void ExecuteServerTaskInvokesTaskExecuteMethod()
        {
            SystemServer server = SystemServer.Create(CreateSystem());
            object[] parameters = { "World", 41 };

            object returnValue;
            // MakeByRefType is needed so the type list matches Greet's ref int signature; the call
            // reports failure through its return value instead of throwing.
            Exception failure = server.ExecuteServerTask("Greeting", "Greet",
                new[] { typeof(string), typeof(int).MakeByRefType() }, parameters, out returnValue);

            Assert.Null(failure);
            Assert.Equal("Hello World", returnValue);
            Assert.Equal(42, parameters[1]);
        }

        [Fact]
        public void ExecuteServerTaskRefusesUnmarkedProtectedMethod()
        {
            SystemServer server = SystemServer.Create(CreateSystem());

            object returnValue;
            Exception failure = server.ExecuteServerTask("Greeting", "Unmarked",
                new[] { typeof(string) }, new object[] { "x" }, out returnValue);

            Assert.IsType<MissingMethodException>(failure);
            Assert.Null(returnValue);
        }

        // The business server's part of the path: system -> user profile -> server tasks -> the task's script.
        private static IRSystem CreateSystem()
        {
            // Declared null first because the script's lambda captures this variable; it is
            // assigned below, so get_private_System returns the finished system by the time it is
            // called.
            IPrivate_System system = null;
            IRServerScript script = ComDouble.Create<IPrivate_ServerScript>((member, args) =>
            {
                switch (member)
                {
                    case "get_private_System": return system;
                    case "get_private_IsDotNet": return true;
                    case "get_private_IsWorkflow": return false;
                    case "get_private_Path": return typeof(GreetingTask).Assembly.Location;
                    case "get_private_TypeName": return typeof(GreetingTask).FullName;
                    case "get_ExecuteUsesTransaction": return false;
                    // Any member not listed throws, and ComDouble turns that into an exception at
                    // the caller, so an unexpected call fails the test.
                    default: throw new NotSupportedException(member);
                }
            });
            IRServerScripts scripts = ComDouble.Create<IRServerScripts>((member, args) =>
                member == "get_Item" && "Greeting".Equals(args[0]) ? script : throw new NotSupportedException(member));
            // The extra IRUserSecurity interface lets the object returned by GetUserSecurity be
            // cast to that type.
            object userProfile = ComDouble.Create<IPrivate_UserProfile>((member, args) =>
                member == "get_private_ServerTasks" ? scripts : throw new NotSupportedException(member), typeof(IRUserSecurity));
            system = ComDouble.Create<IPrivate_System>((member, args) =>
            {
                switch (member)
                {
                    case "GetUserSecurity": return userProfile;
                    case "GetStatisticsControl": return null;
                    case "get_SystemName": return "ServerTaskTests";
                    default: throw new NotSupportedException(member);
                }
            });
            return system;
        }

        /// <summary>
        /// Test double of a business server COM object: a transparent proxy that answers the
        /// members its function knows and can be cast to the interfaces it is given.
        /// </summary>
        private sealed class ComDouble : RealProxy, IRemotingTypeInfo
        {
            private readonly Type[] m_interfaces;
            private readonly Func<string, object[], object> m_answer;

            private ComDouble(Func<string, object[], object> answer, Type[] interfaces)
                : base(interfaces[0])
            {
                m_answer = answer;
                m_interfaces = interfaces;
            }

            public static T Create<T>(Func<string, object[], object> answer, params Type[] otherInterfaces)
            {
                // T comes first, so the proxy's own type is T, and the further interfaces only
                // widen what CanCastTo accepts.
                return (T)new ComDouble(answer, new[] { typeof(T) }.Concat(otherInterfaces).ToArray()).GetTransparentProxy();
            }

            public override IMessage Invoke(IMessage msg)
            {
                IMethodCallMessage call = (IMethodCallMessage)msg;
                try
                {
                    return new ReturnMessage(m_answer(call.MethodName, call.Args), null, 0, call.LogicalCallContext, call);
                }
                catch (Exception e)
                {
                    // Wrapping the exception makes the transparent proxy rethrow it to the caller.
                    return new ReturnMessage(e, call);
                }
            }

            public string TypeName { get; set; }

            public bool CanCastTo(Type fromType, object o)
            {
                // A cast succeeds when the target is one of the listed interfaces or a base of
                // one.
                return m_interfaces.Any(fromType.IsAssignableFrom);
            }
        }
    }
}
