/*
 * Shows one resource's totals during the battle phase: human and alien donation counts, the
 * player's own donation amount, and two gauges that compare the two sides. Initialise sets the
 * resource icon and hooks the info button to a caller-supplied callback. Finalise must be called
 * later to unhook that same callback. SetDonatedValues can be called repeatedly to refresh the
 * text and gauges.
 */
using System;
using UnityEngine;
using FallingSkies;
using Constants = FallingSkies.Constants;

public class UIGCBattlePhaseResourceDonations : MonoBehaviour {
	public Constants.ResourceType resourceType;
	public GameObject resourceIcon;
	public GameObject btnInfo;
	public GameObject HumanDonationText;
	public GameObject HumanDonationFill;
	public GameObject AlienDonationText;
	public GameObject AlienDonationFill;
	public GameObject PlayerDonationText;

	private Action<tk2dUIItem> btnInfoOnClick;

	public void Initialise(Action<tk2dUIItem> InfoButtonOnClickEvent)
	{
		// The callback is stored before subscribing so that FinaliseEvents removes the exact
		// delegate that was added.
		btnInfoOnClick = InfoButtonOnClickEvent;

		if (resourceIcon)
		{
			var ResourceSprite = resourceIcon.GetComponent<tk2dSprite>();
			// The sprite name comes from the enum name, e.g. Ore gives "UI_IconGeneric_Ore_01".
			var spriteName = string.Format("UI_IconGeneric_{0}_01", resourceType.ToString());
			ResourceSprite.SetSprite(spriteName);
		}

		InitialiseEvents();
	}

	public void Finalise()
	{
		FinaliseEvents();
	}
	
	private void InitialiseEvents()
	{
		if (btnInfo)
		{
			var btn = btnInfo.GetComponent<tk2dUIItem>();
			btn.OnClickUIItem += btnInfoOnClick;
		}
	}
	
	private void FinaliseEvents()
	{
		if (btnInfo)
		{
			var btn = btnInfo.GetComponent<tk2dUIItem>();
			btn.OnClickUIItem -= btnInfoOnClick;
		}
	}

	public void SetDonatedValues(int humanDonations, int alienDonations)
	{
		var _playerData = Singleton<GameSystems>.Instance.playerData;
		int _playerDonationAmount = 0;
		// The enum's integer value selects this resource's contribution level. That level is used
		// as the index into a tier table: Ore has its own table, and every other resource shares
		// the food/metal table.
		var donationLevel = _playerData.aGlobalContributionLevel[(int)resourceType];
		if (resourceType == Constants.ResourceType.Ore)
		{
			_playerDonationAmount = Singleton<GameSystems>.Instance.gameData.GCOreDonationTiers[donationLevel];
		}
		else
		{
			_playerDonationAmount = Singleton<GameSystems>.Instance.gameData.GCfoodMetalDonationTiers[donationLevel];
		}

		if (HumanDonationText)
		{
			var tk2dText = HumanDonationText.GetComponent<tk2dTextMesh>();
			// "#,0" adds group separators for the current culture, e.g. 12345 becomes "12,345".
			tk2dText.text = string.Format("{0:#,0}", humanDonations);
			tk2dText.Commit();
		}
		if (AlienDonationText)
		{
			var tk2dText = AlienDonationText.GetComponent<tk2dTextMesh>();
			tk2dText.text = string.Format("{0:#,0}", alienDonations);
			tk2dText.Commit();
		}
		if (PlayerDonationText)
		{
			var tk2dText = PlayerDonationText.GetComponent<tk2dTextMesh>();
			var format = LocalisationManager.Instance.GetString("GC_YourDonation");
			// The localised string supplies the wording and receives the already grouped amount as
			// its {0} argument.
			tk2dText.text = string.Format(format, string.Format("{0:#,0}", _playerDonationAmount));
			tk2dText.Commit();
		}

		// update guage fills
		if (HumanDonationFill)
		{
			// Green when this side is at or above the other side, red when it is behind.
			Color HumanFillColor = (humanDonations >= alienDonations) ? new Color(0.24f, 0.51f, 0.24f) : new Color(0.51f, 0.24f, 0.24f);
			// The fill is this side's share relative to the other side, e.g. 50 vs 200 gives 0.25
			// and 300 vs 200 gives 1.5. The equality check makes 0 vs 0 give 1 instead of 0/0.
			var HumanFillValue = (humanDonations == alienDonations) ? 1.0f : (float)humanDonations / (float)alienDonations;

			var tk2dFill = HumanDonationFill.GetComponent<tk2dSprite>();
			tk2dFill.color = HumanFillColor;
			var tk2dgauge = HumanDonationFill.GetComponent<tk2dUIProgressBar>();
			tk2dgauge.Value = HumanFillValue;
		}
		if (AlienDonationFill)
		{
			Color AlienFillColor = (alienDonations >= humanDonations) ? new Color(0.24f, 0.51f, 0.24f) : new Color(0.51f, 0.24f, 0.24f);
			// Mirror of the human gauge with the operands swapped, e.g. 200 vs 50 gives 4.
			var AlienFillValue = (alienDonations == humanDonations) ? 1.0f : (float)alienDonations / (float)humanDonations;

			var tk2dFill = AlienDonationFill.GetComponent<tk2dSprite>();
			tk2dFill.color = AlienFillColor;
			var tk2dgauge = AlienDonationFill.GetComponent<tk2dUIProgressBar>();
			tk2dgauge.Value = AlienFillValue;
		}
	}
}
