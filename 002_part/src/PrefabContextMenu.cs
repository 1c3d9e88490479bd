using UnityEngine;
using static ApplicationData;

public class PrefabContextMenu : MonoBehaviour
{

    void Start()
    {
        // Only one context menu is kept; the previous one is destroyed (its OnDestroy run) before
        // this one is registered.
        if (ApplicationData.currentDialog != null) DestroyImmediate(ApplicationData.currentDialog);
        ApplicationData.currentDialog = this.gameObject;
        ApplicationData.activeSearchfocus = false;
    }

    void Update()
    {
        // GetKey is true while Escape is held, so the menu closes on the first frame the key is
        // down.
        if (Input.GetKey(KeyCode.Escape)) Destroy(gameObject);
    }
    public void Delete()
    {
        Destroy(gameObject);
    }


    private void OnDestroy()
    {
        ApplicationData.activeSearchfocus = true;
    }
}
