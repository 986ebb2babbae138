/*
 * Groups minimum and maximum bounds per parameter: Vector3 pairs for dc, shcoef, scale, envShcoef
 * and envScale, plus one Vector2 for opacity.
 */
using Unity.Mathematics;
using UnityEngine;

internal struct SplatParamRanges
{
    public Vector3 dcMin;
    public Vector3 dcMax;   
    
    public Vector3 shcoefMin;
    public Vector3 shcoefMax;

    public Vector3 scaleMin;
    public Vector3 scaleMax;

    public Vector3 envShcoefMin;
    public Vector3 envShcoefMax;

    public Vector3 envScaleMin;
    public Vector3 envScaleMax;

    public Vector2 opacityMinMax;
}
