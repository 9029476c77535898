/*
 * Checks that JSON replies from the bridge, read with JavaScriptSerializer, fill the reply DTOs,
 * and that any field missing from the JSON keeps its default value. It also checks how the display
 * labels for interface attachments and edge choices are built, including their fallback texts.
 * Each test builds its inputs inline and shares nothing except the static serializer.
 */
using System.Web.Script.Serialization;
using Xunit;

namespace PellaVan.Connect.Tests
{
    public class BridgeReplyTests
    {
        /// <summary>
        /// One serializer is shared by every test. The snake_case DTO members match the JSON keys
        /// by name, so no mapping attributes are needed.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        [Fact]
        public void BridgeRepliesBindIntoTheirDtosAndMissingFieldsKeepDefaults()
        {
            // The session reply has no targets, status or latency_ms keys, so those members must
            // stay null or 0 rather than throw or be set to anything.
            BridgeResponse session = Json.Deserialize<BridgeResponse>("{\"ok\":true,\"username\":\"ana\",\"expires_at\":1893456000}");
            Assert.True(session.ok);
            Assert.Equal("ana", session.username);
            Assert.Equal(1893456000L, session.expires_at);
            Assert.Null(session.targets);
            Assert.Null(session.status);
            Assert.Equal(0L, session.latency_ms);

            // node_number is a quoted string in the JSON, and the test expects it to stay the
            // string "4", not become a number.
            BridgeResponse listing = Json.Deserialize<BridgeResponse>(
                "{\"ok\":true,\"targets\":[{\"id\":\"t1\",\"device_id\":\"d1\",\"lab_id\":\"l1\",\"name\":\"R1\",\"lab\":\"/Shared/Campus/Core.unl\",\"template\":\"fortinet\",\"kind\":\"eve-console\",\"protocol\":\"telnet\",\"node_number\":\"4\"," +
                "\"interfaces\":[{\"interface_id\":2,\"interface_name\":\"port2\",\"network_name\":\"Core\"}]}]," +
                "\"labs\":[{\"id\":\"l1\",\"name\":\"Core\",\"node_count\":3,\"running_count\":2,\"folder_path\":\"/Shared/Campus\",\"folder_segments\":[\"Shared\",\"Campus\"]}]}");
            TargetDto target = Assert.Single(listing.targets);
            Assert.Equal("d1", target.device_id);
            Assert.Equal("eve-console", target.kind);
            Assert.Equal("4", target.node_number);
            Assert.Equal(2, Assert.Single(target.interfaces).interface_id);
            LabDto summary = Assert.Single(listing.labs);
            Assert.Equal(2, summary.running_count);
            Assert.Equal(new[] { "Shared", "Campus" }, summary.folder_segments);
            // The lab summary has no topology_available or nodes keys, so the test expects false
            // and null.
            Assert.False(summary.topology_available);
            Assert.Null(summary.nodes);

            // This reply nests one lab object holding nodes, networks and links. Links refer to
            // nodes and networks by their string ids.
            LabBridgeResponse lab = Json.Deserialize<LabBridgeResponse>(
                "{\"ok\":true,\"lab\":{\"id\":\"l1\",\"topology_available\":true,\"layout_available\":true," +
                "\"nodes\":[{\"id\":\"1\",\"name\":\"R1\",\"icon\":\"Router.png\",\"left\":120,\"top\":80,\"running\":true}]," +
                "\"networks\":[{\"id\":\"5\",\"name\":\"Core\",\"type\":\"bridge\",\"icon\":\"lan.png\",\"hidden\":true,\"left\":300,\"top\":40}]," +
                "\"links\":[{\"node_id\":\"1\",\"network_id\":\"5\"}]}}");
            Assert.True(lab.lab.layout_available);
            TopologyNodeDto node = Assert.Single(lab.lab.nodes);
            Assert.Equal(120, node.left);
            Assert.True(node.running);
            // The node JSON has no template key, so template should stay null.
            Assert.Null(node.template);
            Assert.True(Assert.Single(lab.lab.networks).hidden);
            Assert.Equal("5", Assert.Single(lab.lab.links).network_id);

            RoutedBridgeResponse routed = Json.Deserialize<RoutedBridgeResponse>(
                "{\"ok\":true,\"route\":{\"device_id\":\"d2\",\"edge_device_id\":\"d1\",\"edge_interface_id\":2,\"address\":\"10.20.0.15\",\"prefix\":\"10.20.0.15/24\"}," +
                "\"targets\":[{\"id\":\"t9\",\"device_id\":\"d2\",\"kind\":\"guest-ssh\"}]}");
            Assert.Equal(2, routed.route.edge_interface_id);
            Assert.Equal("10.20.0.15/24", routed.route.prefix);
            Assert.Equal("t9", Assert.Single(routed.targets).id);
            // A routed reply carries a single route, so routes and removed, which are absent here,
            // keep their defaults.
            Assert.Null(routed.routes);
            Assert.False(routed.removed);
        }

        [Fact]
        public void AttachmentLabelFallsBackToTheIdAndAddsOnlyANamedNetwork()
        {
            // The name and the network are joined by two spaces, a middle dot and two spaces.
            Assert.Equal("port2  ·  Core", new AttachmentInterfaceDto { interface_id = 2, interface_name = "port2", network_name = "Core" }.Label);
            // A name of only whitespace falls back to "Interface" plus the id, and an empty
            // network name adds no suffix.
            Assert.Equal("Interface 3", new AttachmentInterfaceDto { interface_id = 3, interface_name = " ", network_name = "" }.Label);
            // A missing name also falls back to the id, but a named network is still appended.
            Assert.Equal("Interface 3  ·  Core", new AttachmentInterfaceDto { interface_id = 3, network_name = "Core" }.Label);
        }

        [Fact]
        public void EdgeChoiceLabelNamesTheNodeOnlyWhenItHasANumber()
        {
            // With no Device set, the label falls back to a fixed text.
            Assert.Equal("Unavailable device", new EdgeChoice().Label);
            Assert.Equal("FW1  ·  Node 4", new EdgeChoice { Device = new DeviceView { Name = "FW1", NodeNumber = "4" } }.Label);
            // A node number of only whitespace counts as absent, so only the device name is shown.
            Assert.Equal("FW1", new EdgeChoice { Device = new DeviceView { Name = "FW1", NodeNumber = " " } }.Label);
        }
    }
}
