using System.IO;
using System.Linq;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.Helper;
using Xunit;

namespace Com.JalreNix.Tests
{
    public class ModelTests
    {
        internal static EntityContext NewModel(out Role role, out RoleAssignment user, out ActionContext action, out Target target)
        {
            var ctx = new EntityContext(Generated.Register());
            role = ctx.CreatePublishedEntity<Role>(); role.DisplayName = "Operators";
            user = ctx.CreatePublishedEntity<RoleAssignment>(); user.DisplayName = "alice"; user.SetRole(role);
            target = ctx.CreatePublishedEntity<Target>(); target.DisplayName = "srv1";
            action = ctx.CreatePublishedEntity<ActionContext>(); action.DisplayName = "Restart"; action.Comment = "a <b> & c";
            var mn = ctx.CreatePrivateEntity<MNActionTarget>(); mn.SetMyActionContext(action); mn.SetMyTargetItem(target); mn.Publish(null);
            return ctx;
        }

        [Fact]
        public void ContextWithLinksAndMNEntitiesSurvivesSaveAndLoad()
        {
            var ctx = NewModel(out var role, out var user, out var action, out var target);
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "cfg.xml");
            var prov = new EntityXMLFileStreamProvider();
            Assert.True(EntityXMLHandler.SaveEntityXML(ctx, prov, path) > 0);

            var handler = new EntityXMLHandler(Generated.ModelSchemaRegistry, prov, path, "", null);
            var a2 = handler.GetCtx().GetEntity<ActionContext>(action.ID);
            Assert.Equal("a <b> & c", a2.Comment);
            Assert.Equal(target.ID, a2.GetMyTargets().Single().ID);
            Assert.Equal(role.ID, handler.GetCtx().GetEntity<RoleAssignment>(user.ID).GetRole().ID);

            handler.GetCtx().GetEntity<Role>(role.ID).DisplayName = "Ops";
            Assert.True(handler.SaveChanges(false) > 0);
            Assert.Equal("Ops", EntityXMLHandler.LoadEntityXML(prov, path, Generated.ModelSchemaRegistry).GetEntity<Role>(role.ID).DisplayName);
        }

        [Fact]
        public void ShrinkModeLeavesOutUnusedEntitiesAndDefaults()
        {
            var ctx = NewModel(out _, out _, out var action, out _);
            var full = new StringWriter(); new SerializerXML("full").SaveEntities(ctx, full);
            var small = new StringWriter(); new SerializerXML("small") { ShrinkMode = true }.SaveEntities(ctx, small);
            Assert.True(small.ToString().Length < full.ToString().Length);
            var back = new EntityContext(Generated.ModelSchemaRegistry);
            new SerializerXML("back").LoadEntities(back, new StringReader(small.ToString()));
            Assert.Equal("Restart", back.GetEntity<ActionContext>(action.ID).DisplayName);
        }

        [Fact]
        public void UnknownClassIsSkippedBrokenLinkIsRepairedAndBadXmlThrows()
        {
            var ctx = NewModel(out _, out var user, out _, out _);
            var sw = new StringWriter(); new SerializerXML("x").SaveEntities(ctx, sw);
            var xml = sw.ToString().Replace("<Role ", "<NoSuchClass ").Replace("</Role>", "</NoSuchClass>");
            var back = new EntityContext(Generated.ModelSchemaRegistry);
            int n = new SerializerXML("x").LoadEntities(back, new StringReader(xml));
            Assert.Equal(System.Xml.Linq.XDocument.Parse(xml).Root.Elements().Count() - 1, n);
            back.VerifyNavLPointers();
            Assert.Null(back.GetEntity<RoleAssignment>(user.ID).GetRole());
            Assert.ThrowsAny<System.Xml.XmlException>(() => new SerializerXML("x").LoadEntities(back, new StringReader("<EntityXML><Role")));
        }
    }
}

namespace Com.JalreNix.Tests
{
    using Com.JalreNix.Base.Services;

    public class ServicesTests
    {
        [Fact]
        public void GrantDefaultRolesCreatesTheBuiltInRolesOnce()
        {
            var ctx = new EntityContext(Generated.Register());
            Assert.True(ConfigHelper.GrantDefaultRoles(ctx));
            var team = ctx.GetEntity<Role>(WellKnownIDs.ID_ROLE_TEAM);
            Assert.True(team.ActionEditor);
            Assert.False(team.RoleEditor);
            Assert.True(ctx.GetEntity<Role>(WellKnownIDs.ID_ROLE_ADMIN).RoleEditor);
            Assert.False(ConfigHelper.GrantDefaultRoles(ctx));
        }

        [Fact]
        public void RunFlagsAreParsedAndSet()
        {
            Assert.Equal(0, RunFlagsHelper.getWaitTime(null));
            var flags = RunFlagsHelper.setFlag(new[] { 30 }, RunFlagsHelper.RUNFLAGS_ISQUERYMASK);
            Assert.Equal(30, flags.getWaitTime());
            Assert.True(flags.isQueryExec());
            Assert.False(RunFlagsHelper.isStageMode(flags));
            flags = RunFlagsHelper.setFlag(flags, RunFlagsHelper.RUNFLAGS_ISQUERYMASK, false);
            Assert.False(flags.isQueryExec());
        }
    }
}
