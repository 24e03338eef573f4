// Stand-in for the host (the game): a gate out of a room; its GameObject's name is the gate's name.
using UnityEngine;

public class TransitionPoint : MonoBehaviour { }
