/*
 * An empty subclass of HashSet<T> that adds no members and behaves like the base set.
 */
using System.Collections.Generic; 
using UnityEngine;

namespace APIConnector { 
	public class MySet<T> : HashSet<T>
	{
	}
}
