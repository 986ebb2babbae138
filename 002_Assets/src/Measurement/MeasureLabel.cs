/*
 * Turns a measurement label toward the main camera every frame.
 */
using UnityEngine;
using UnityEngine.UI;
using DordaTra;

public class MeasureLabel : MonoBehaviour
{
    public Text Text;

    public void Update()
    {
        transform.LookAt(CameraManager.MainCameraPosition);
    }
}
