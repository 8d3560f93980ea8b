/*
 * A field attribute read by BaseEntity that gives an optional column name, an optional Int type
 * for parsing strings, or a primary-key flag.
 */
using System;



 
namespace APIConnector { 
	public class DbName : Attribute
{
    public string name;
    public bool isPk;
    public DbType? dbType;
    public enum DbType { Int = 1 }
    public DbName(string v=null)
    {
        name = v;
    }

    public DbName(string v, DbType dbType)
    {
        name = v;
        this.dbType = dbType;
    }

    public DbName(bool pk)
    {
        isPk = pk;
    }

}
}
