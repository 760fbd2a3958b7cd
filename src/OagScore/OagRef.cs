using UnityEngine;

// 標記 OagScore 建的板子與切換鈕；板子記著它蓋住的原成就區
public class OagRef : MonoBehaviour
{
    public GameObject Original;
}
