// Stand-in for NetOffice and MS Access: the DAO database that CurrentDb returns.
using NetOffice.DAOApi.Enums;

namespace NetOffice.DAOApi
{
    public class Database : COMObject
    {
        public Database(COMObject parentObject, string name) : base(parentObject, name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public CollatingOrderEnum CollatingOrder { get { return CollatingOrderEnum.dbSortGeneral; } }
    }
}

namespace NetOffice.DAOApi.Enums
{
    public enum CollatingOrderEnum { dbSortGeneral = 1033 }
}
