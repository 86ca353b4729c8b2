/*
 * Tests the two handlers that turn a publish XML section into a PublicationConfig whose
 * PublishTable maps each entity set type to whether it is published. Section parses the XML text
 * and hands the root element to Create as the section node.
 */
using System.Xml;
using GarreLix.RDB.Data.AspNetMember;
using GarreLix.RDB.View.Config;
using Xunit;

namespace GarreLix.RDB.Tests
{
    public class PublicationConfigTests
    {
        /// <summary>
        /// Returns DocumentElement, the root element, which is what Create expects as its section
        /// argument.
        /// </summary>
        private static XmlNode Section(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        [Fact]
        public void HandlersReadPublishEntries()
        {
            // disabled='true' maps to false and a bare entry to true. The unknown name "NoSuchSet"
            // is not added, which leaves a count of 2.
            var clients = (PublicationConfig)new PublishToClientsConfigHandler().Create(null, null, Section(
                "<publishToClients allow-all='false'><publish name='Role' disabled='true'/><publish name='User'/><publish name='NoSuchSet'/></publishToClients>"));
            Assert.False(clients.PublishTable[EntitySetType.Role]);
            Assert.True(clients.PublishTable[EntitySetType.User]);
            Assert.Equal(2, clients.PublishTable.Count);

            // allow-all='TRUE' is read without regard to case and wins over disabled='true', so
            // EventLog stays published.
            var peers = (PublicationConfig)new PublishToPeersConfigHandler().Create(null, null, Section(
                "<publishToPeers allow-all='TRUE'><publish name='EventLog' disabled='true'/></publishToPeers>"));
            Assert.True(peers.PublishTable[EntitySetType.EventLog]);
        }
    }
}
