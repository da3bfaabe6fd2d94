/*
 * Declares creating a database at a path and two string-returning prompts.
 */
namespace SpiroConnect.Common.DataAccess
{
    public interface IDatabaseManager
    {
        void CreateDatabase(string databaseFilePath);
        string CreateDatabasePrompt();
        string SelectDatabasePrompt();
    }
}
