/*
 * An empty subclass of List<T> that adds no members and behaves like the base list.
 */
using System.Collections.Generic; 
using UnityEngine;

namespace APIConnector { 
	public class MyList<T> : List<T> 
{
}
}
