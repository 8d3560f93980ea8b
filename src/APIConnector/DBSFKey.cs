/*
 * An attribute that stores a table name, a column and an optional reverse name, which defaults to
 * null.
 */
using System;
using UnityEngine;

namespace APIConnector { 
	public class DBSFKey : Attribute
{
	public string table_name;
	public string col;
	public string revers_name;

	public DBSFKey(string table_name, string col, string revers_name=null)
    {
		this.table_name = table_name;
		this.col = col;
		this.revers_name = revers_name;
	}
}
}
