// Stand-in for the QuanoLix data-access library, which can't be had here: a DBManager holds
// the connection string it is built from and nothing more.
namespace QuanoLix
{
    public class DBManager
    {
        public readonly string ConnectionString;

        public DBManager(string connectionString)
        {
            ConnectionString = connectionString;
        }
    }
}
