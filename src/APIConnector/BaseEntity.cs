/*
 * Turns an object's public fields marked with DbName into a column-name-to-value dictionary. Each
 * column name comes from the attribute or, when the attribute has none, from the field name in
 * snake case. Null values are left out, and string values on fields typed Int are parsed to int.
 * The second method does the same but skips fields flagged as primary key.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;




namespace APIConnector { 
public class BaseEntity
{
    internal virtual Dictionary<string, object> getDataBaseRow()
    {
        var dic = new Dictionary<string, object>();
        // GetFields with no binding flags returns only public fields, so a private field is never
        // written even if it is marked.
        var fieldInfos = new List<FieldInfo>(this.GetType().GetFields());

        foreach (var fieldInfo in fieldInfos)
        {
            List<DbName> atrb = fieldInfo.GetCustomAttributes<DbName>(false).ToList();
            // Unmarked fields are skipped, and only the first DbName on a field is read.
            if (atrb.Count>0)
            {
                var val = fieldInfo.GetValue(this);
                string name = atrb[0].name;
                DbName.DbType? dbType = atrb[0].dbType;
                if (name==null)
                {
                    // For example, a field named publishDate becomes the column publish_date.
                    name=fieldInfo.Name.ToSnakeCase();
                }
                // A null value leaves its key absent from the dictionary rather than storing null.
                if (val!=null)
                {
                    if (dbType!=null && dbType==DbName.DbType.Int && val is string)//parse string to int
                    {
                        string sval = val as string;
                        // int.Parse throws on empty or non-numeric text, and the exception leaves
                        // this method.
                        dic[name] = int.Parse(sval);
                    }
                    else
                    {
                        dic[name]= val;
                    }
                }
            }
        }
        return dic;
    }

    internal virtual Dictionary<string, object> getDataBaseRowWithoutId()
    {
        var dic = new Dictionary<string, object>();
        var fieldInfos = new List<FieldInfo>(this.GetType().GetFields());
        foreach (var fieldInfo in fieldInfos)
        {
            List<DbName> atrb = fieldInfo.GetCustomAttributes<DbName>(false).ToList();
            if (atrb.Count > 0)
            {
                var val = fieldInfo.GetValue(this);
                string name = atrb[0].name;
                DbName.DbType? dbType = atrb[0].dbType;
                // The DbName(true) constructor sets isPk and leaves name null, so here that field
                // is dropped, while getDataBaseRow keeps it under its snake-case name.
                if (!atrb[0].isPk)
                {
                    if (name == null)
                    {
                        name = fieldInfo.Name.ToSnakeCase();
                    }
                    if (val != null)
                    {
                        if (dbType != null && dbType == DbName.DbType.Int && val is string)//parse string to int
                        {
                            string sval = val as string;
                            dic[name] = int.Parse(sval);
                        }
                        else
                        {
                            dic[name] = val;
                        }
                    }
                }
            }
        }
        return dic;
    }
}
}
