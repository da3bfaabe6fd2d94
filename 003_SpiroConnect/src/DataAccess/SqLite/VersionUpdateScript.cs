/*
 * Immutable pairing of a schema version number with one SQL statement; the version manager groups
 * these by Version and runs each UpgradeScript in list order.
 */
#region Defines

#endregion

#region Using Statements

using System;

#endregion

namespace SpiroConnect.DataAccess.SqLite
{
	/// <summary>
	/// This defines a database update script
	/// </summary>
	public class VersionUpdateScript
	{
		#region Private Fields

		#endregion

		#region Ctor()

		public VersionUpdateScript(uint version, string upgradeScript)
		{
			this.Version = version;
			this.UpgradeScript = upgradeScript;
		}

		#endregion

		#region Properties

		public uint Version
		{
			get;
			private set;
		}

		public string UpgradeScript
		{
			get;
			private set;
		}

		#endregion
	}
}
