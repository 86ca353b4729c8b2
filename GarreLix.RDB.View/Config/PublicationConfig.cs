/*
 * Turns two XML configuration sections into per-entity-set publish flags. Each handler's Create
 * builds a config object whose constructor runs the shared ParseConfig over the section. The
 * resulting PublishTable holds only entity sets named in publish child elements.
 */
using System;
using System.Collections.Generic;
using GarreLix.RDB.Data.AspNetMember;
using System.Configuration;
using System.Xml;

namespace GarreLix.RDB.View.Config
{
	public class PublishToClientsConfigHandler : IConfigurationSectionHandler
	{
		#region IConfigurationSectionHandler Members

		public object Create(object parent, object configContext, XmlNode section)
		{
			return new PublishToClientsConfig(section);
		}

		#endregion
	}

	public class PublishToPeersConfigHandler : IConfigurationSectionHandler
	{
		#region IConfigurationSectionHandler Members

		public object Create(object parent, object configContext, XmlNode section)
		{
			return new PublishToPeersConfig(section);
		}

		#endregion
	}

	public abstract class PublicationConfig
	{
		public Dictionary<EntitySetType, bool> PublishTable = new Dictionary<EntitySetType, bool>();

		protected void ParseConfig(XmlNode section)
		{
			XmlNodeList publishValues = section.SelectNodes("publish");
			// The comparison ignores case, so "True" counts; any other value or a missing
			// attribute means false.
			bool allowAll = (section.Attributes["allow-all"] != null && section.Attributes["allow-all"].Value.ToLower() == "true");
			
			foreach (XmlNode publishValue in publishValues)
			{
				EntitySetType entity;
				// Names that don't parse as an EntitySetType are skipped, and a repeated name
				// overwrites the earlier entry. A listed set maps to true unless disabled is
				// "true", in which case it takes the allow-all value; for example, a disabled set
				// with no allow-all attribute gives false.
				if (Enum.TryParse<EntitySetType>(publishValue.Attributes["name"].Value, out entity))
					this.PublishTable[entity] = (publishValue.Attributes["disabled"] != null && publishValue.Attributes["disabled"].Value.ToLower()=="true") ? allowAll : true;
			}
		}
	}

	public class PublishToClientsConfig : PublicationConfig
	{
		public PublishToClientsConfig(XmlNode section)
		{
			this.ParseConfig(section);
		}
	}

	public class PublishToPeersConfig : PublicationConfig
	{
		public PublishToPeersConfig(XmlNode section)
		{
			this.ParseConfig(section);
		}
	}
}
