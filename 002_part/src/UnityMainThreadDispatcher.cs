/*
 * Declares an empty MonoBehaviour with no fields or methods.
 */
using UnityEngine;
using System.Collections.Concurrent;

public class UnityMainThreadDispatcher : MonoBehaviour
{
}
