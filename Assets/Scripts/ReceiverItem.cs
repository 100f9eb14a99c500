/*
 * Describes one delayed signal: a coroutine the sender runs waits delay seconds, then calls the
 * method named by action on the receiver, or logs a warning naming the sender if no receiver is
 * set.
 */
using UnityEngine;
using System.Collections;

[System.Serializable]
public class ReceiverItem
{
    public GameObject receiver = null;
    public float delay = 0.0f;
    public string action = "OnSignal";

    public IEnumerator SendWithDelay(MonoBehaviour sender)
    {
        yield return new WaitForSeconds(delay);

        if (receiver)
        {
            receiver.SendMessage( action );
        }
        else
        {
            FSDebug.LogWarning("No receiver of signal \"" + action + "\" on object " + sender.name + " (" + sender.GetType().Name + ")", sender);
        }
    }
}
