using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holds no behaviour at present; both Unity callbacks are empty.
/// </summary>
public class FavouriteCollectionController : MonoBehaviour
{
    // Start is called before the first frame update

    private void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }
}
