/*
 * An entity with a publish window, a version range, a set of segment ids and a set of branches.
 * Every field except createdAt carries DbName, so createdAt never appears in rows that BaseEntity
 * builds.
 */
using Newtonsoft.Json;
using System;
using UnityEngine;

namespace APIConnector { 
	public class SegmentedEntity : BaseEntity
{
    public DateTime createdAt;
    [DbName]
    public bool published;
    [DbName]
    public DateTime publishDate;
    [DbName]
    public DateTime expiryDate;
    [ChoicesFrom("app.versions")]
    [DbName]
    public string minVersion;
    [ChoicesFrom("app.versions")]
    [DbName]
    public string maxVersion;
    [DbName]
    public MySet<int> segments;
    [DbName]
    [ChoicesFrom("Branch")]
    public MySet<string> branchs;
}
}
