using UnityEngine;

/// <summary>
/// A pit with spikes in it: a trigger volume that kills any player who
/// falls in, with the words set for it.
/// </summary>
[RequireComponent(typeof(BoxCollider))]
public class SpikePit : MonoBehaviour
{
    private string title = "ШИПЫ";
    private string text = "Ты не допрыгнул через яму.\nВсё, что было при тебе, осталось на её дне.";

    private void Reset()
    {
        GetComponent<BoxCollider>().isTrigger = true;
    }

    public void Set(string deathTitle, string deathText)
    {
        title = deathTitle;
        text = deathText;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!other.TryGetComponent(out FirstPersonController player)) return;
        NightDeath death = FindAnyObjectByType<NightDeath>();
        if (death != null && !death.Dead)
        {
            // The others hear of the fall too.
            HubNetwork network = FindAnyObjectByType<HubNetwork>();
            if (network != null) network.SendFell();
        }
        if (death != null) death.Kill(title, text);
    }
}
