/*
 * Carries the one-time impact event for a chain across the network. The owner calls SendImpact,
 * which sends an RPC to every client, itself included. Each receiver accepts it only from the
 * view's owner and only once, then plays the cosmetic effect. A failure is reported instead of
 * thrown.
 */
using Photon.Pun;
using UnityEngine;

namespace ShackleCannon;

public sealed class ShackleChain : MonoBehaviour
{
    private bool impactPlayed;

    [PunRPC]
    public void ShackleImpactV1(Vector3 position, PhotonMessageInfo info)
    {
        var view = GetComponent<PhotonView>();
        // Other senders and repeat calls are ignored, so the effect plays at most once per chain
        // and only at the owner's request.
        if (view == null || info.Sender != view.Owner || impactPlayed) return;
        impactPlayed = true;
        try { ImpactEffect.Play(position); }
        catch (System.Exception e) { Plugin.ReportVisual("Cosmetic impact failed; chain remains usable. " + e, true); }
    }

    internal void SendImpact(Vector3 position)
    {
        var view = GetComponent<PhotonView>();
        if (view != null && view.IsMine) view.RPC("ShackleImpactV1", RpcTarget.All, position);
    }
}
