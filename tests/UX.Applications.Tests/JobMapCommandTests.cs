/*
 * Drives job map commands over Create3D statements: the factory wrapping an unknown statement,
 * together with its XML save and load; a then-scope command that tracks its scope with a
 * placeholder; and the parent/child rules and the saved node key.
 */
using System.Linq;
using System.Xml;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.JobMap.JobMapCommands;
using VisualComponents.Create3D;
using Xunit;

namespace UX.Applications.Tests
{
    /// <summary>
    /// Job map commands on a job map without JobMapsViewModel (it needs WPF): the commands that need no button file.
    /// </summary>
    public class JobMapCommandTests
    {
        [Fact]
        public void FactoryWrapsUnknownStatementAndXmlRoundTripRestoresItsData()
        {
            var jm = new JobMapViewModel(null, null);
            var factory = new CommandFactory();
            var source = new UnknownStatement { Data = "<Weld Seam=\"3\" />", TypeString = "WeldStatement" };

            // The factory wraps the statement in a new command. Saving it writes an element named
            // UnknownCmd that carries the statement's type string and data.
            Assert.True(factory.LoadCommand(jm, source, out IkbJobMapCommand saved));
            var doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Commands");
            doc.AppendChild(root);
            XmlElement element = saved.xmlAdd(root, doc);

            var target = new UnknownStatement();
            // A second, empty statement gets its own command, and xmlGet on the saved element
            // fills its TypeString and Data back in.
            Assert.True(factory.LoadCommand(jm, target, out IkbJobMapCommand loaded));
            loaded.xmlGet(element);

            Assert.Equal("UnknownCmd", element.Name);
            Assert.Equal("WeldStatement", target.TypeString);
            // Data is compared by its parsed attribute, so equal XML written in a different form
            // still passes.
            Assert.Equal("3", XElementAttr(target.Data, "Seam"));
            Assert.Equal("UNKNOWN / WeldStatement", loaded.NodTxt);

            // a statement that carries its command is not wrapped again
            var carrier = new UnknownJMCStatement();
            Assert.True(factory.LoadCommand(jm, carrier, out IkbJobMapCommand own));
            // LoadCommand hands back the statement's own UnknownCmd instance rather than a new
            // wrapper.
            Assert.Same(carrier.UnknownCmd, own);
        }

        [Fact]
        public void ScopeCommandFollowsItsScopeWithPlaceholderWhenEmpty()
        {
            var jm = new JobMapViewModel(null, null);
            var routine = new Program().MainRoutine;
            var ifStatement = routine.AddStatement<IIfStatement>();
            var then = new IfThenDummyCmd(jm, ifStatement, null);
            jm.RegisterCommand(then);
            // An empty then-scope shows exactly one DummyCmd child as its placeholder.
            Assert.IsType<DummyCmd>(then.Children.Single());

            // a statement whose command the job map knows moves into the then-scope
            var statement = routine.AddStatement<UnknownJMCStatement>();
            // The command is initialized and registered before the move, so the job map already
            // knows it when the scope changes and puts it in place of the placeholder.
            statement.UnknownCmd.Initialize(jm);
            jm.RegisterCommand(statement.UnknownCmd);
            ifStatement.ThenScope.MoveStatement(statement, 0);

            Assert.Same(statement.UnknownCmd, then.Children.Single());
            Assert.Same(then, statement.UnknownCmd.Parent);
            Assert.Equal(1, statement.UnknownCmd.Level);

            // deleting the command deletes its statement; the scope gets its placeholder back
            statement.UnknownCmd.Delete();

            Assert.Empty(ifStatement.ThenScope.Statements);
            Assert.IsType<DummyCmd>(then.Children.Single());
            Assert.Null(statement.UnknownCmd.Jobmap);
            Assert.DoesNotContain(statement.UnknownCmd, jm.Commands);
        }

        [Fact]
        public void TreeRulesAndSavedKeyLeadBackToTheCommandKey()
        {
            var jm = new JobMapViewModel(null, null);
            var then = new IfThenDummyCmd(jm, new Program().MainRoutine.AddStatement<IIfStatement>(), null);
            var dummy = new DummyCmd(jm);
            var unknown = new UnknownCmd(jm);

            // An UnknownCmd may sit under a then command but not at the top level, and it takes no
            // children. A DummyCmd takes no UnknownCmd child.
            Assert.True(unknown.CanHaveAsParent(then) && then.CanHaveAsChild(unknown));
            Assert.False(unknown.CanHaveAsParent(null));
            Assert.False(unknown.CanHaveAsChild(then) || dummy.CanHaveAsChild(unknown) || then.CanHaveAsParent(unknown));

            // the key saved with the command gives back its node key (CommandFactory reads it so)
            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("Commands"));
            XmlElement element = then.xmlAdd(doc.DocumentElement, doc);
            string key = ((XmlElement)element.SelectSingleNode("JobMap")).GetAttribute("Key");
            Assert.Equal(IfThenDummyCmd.C_NODKEY, JobMapViewModel.KeyPrefix(key));
        }

        private static string XElementAttr(string xml, string name)
        {
            // Attribute returns null for a missing name, so a lost attribute fails here with
            // NullReferenceException.
            return System.Xml.Linq.XElement.Parse(xml).Attribute(name).Value;
        }
    }
}
