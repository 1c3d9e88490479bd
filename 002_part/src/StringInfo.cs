/*
 * Holds a serialized reference to a legacy UI Text component.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class StringInfo : MonoBehaviour
{
    [SerializeField] private Text text;

    void Start()
    {
        
    }
}
