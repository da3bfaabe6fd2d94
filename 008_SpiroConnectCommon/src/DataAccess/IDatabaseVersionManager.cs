/*
 * Declares schema version lookup, upgrade check and upgrade, and anonymisation.
 */
namespace SpiroConnect.Common.DataAccess
{
	public interface IDatabaseVersionManager
	{
		bool CheckIsUpgradeRequired();
		void PerformUpgrade();
		void AnonymiseDatabase();
		uint GetCurrentDbSchemaVersion();
	}
}
