/*
 * Declares plain data types: serializable preferences with default values holding a list of
 * route-and-seconds records, and a touch control pairing a transform with a callback and a
 * touching flag.
 */
namespace Tormero;

[System.Serializable]
public class Preferences
{
    public int schema = 1;
    public UnityEngine.Vector3 deskPosition;
    public float deskYaw;
    public int deskPlacementVersion = 0;
    public int theme;
    public int skin;
    public int voice;
    public float brightness = .8f;
    public float size = 1F;
    public float musicVolume = .45F;
    public float voiceVolume = .75F;
    public bool tags, shuffle, repeat, stopOnDock, deskPlaced;
    /// <summary>
    /// Starts as an empty list, so a newly constructed instance can be appended to without a null
    /// check.
    /// </summary>
    public System.Collections.Generic.List<Record> records = [];
}

[System.Serializable]
public class Record
{
    public string route;
    public float seconds;
}

public class TouchControl
{
    public UnityEngine.Transform transform;
    public System.Action action;
    public bool touching;
}
