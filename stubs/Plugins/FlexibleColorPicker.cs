// Stand-in for the FlexibleColorPicker asset (a colour-picker MonoBehaviour): nothing is drawn; the host's `color`
// command is the user's pick: it sets `color`, which raises onColorChange. SetColor only shows a colour.
using System;
using UnityEngine;
using UnityEngine.Events;

public class FlexibleColorPicker : MonoBehaviour
{
    [Serializable] public class ColorUpdateEvent : UnityEvent<Color> { }

    Color current = Color.white;
    public ColorUpdateEvent onColorChange = new();

    public Color color
    {
        get => current;
        set { current = value; onColorChange.Invoke(value); }
    }

    public void SetColor(Color newColor) => current = newColor;
}
