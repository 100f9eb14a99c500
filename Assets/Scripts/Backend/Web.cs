/*
 * Sends game actions to a remote server over HTTP and turns the replies into SimpleJSON nodes.
 * Static helpers copy JSON arrays into game data. Each API coroutine builds a form with
 * WWWAddFieldCrypt, records lastCommand and posts to url. It then runs WaitForResponse on the
 * GameSystems singleton, which sorts the outcome into queryFailed and shows any error dialog. Only
 * when queryFailed is false does the caller run the reply through Crypt.SimpleTripleDesDecrypt
 * again, hand it to JSONParse and set queryReady. queryReady, queryFailed, json and lastCommand
 * belong to the instance, so one Web object serves one request at a time, and callers read json
 * after the coroutine ends.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using SimpleJSON;
using FallingSkies.Constants;

/// <summary>
/// Has no base class, so it cannot run coroutines itself; callers must start the returned
/// IEnumerator on some component, and every API method starts WaitForResponse through the
/// GameSystems singleton.
/// </summary>
public class Web
{

	/// <summary>
	/// Only StartingData, StaticData, the User calls and CampaignCompleteMission clear it before
	/// posting; every API call sets it true after a parse, so for the other calls it can still read
	/// true from an earlier request while a new one is in flight.
	/// </summary>
	public bool queryReady;
	/// <summary>
	/// Written only when WaitForResponse finishes and not reset when a request starts, so during
	/// the wait it still holds the previous request's outcome; every API method tests it right
	/// after the wait to decide whether to parse.
	/// </summary>
	public bool queryFailed;
	/// <summary>
	/// Root of the last parsed reply; replaced on every parse, including replies whose result flag
	/// is false, and left as it was when a request fails before parsing.
	/// </summary>
	public JSONNode json;
	
	/// <summary>
	/// Set before each form is posted so WaitForResponse can hand the failing request's name to the
	/// sync-error log; TutorialSetStage also adds the stage and user id.
	/// </summary>
	public string lastCommand;

	/// <summary>
	/// Seconds WaitForResponse waits before giving up; it is public, so it can be changed on an
	/// instance before a call is started.
	/// </summary>
	public float defaultTimeoutTime = 15.0f;
    /// <summary>
    /// Shared endpoint for every call; the constructor may append a query string, and it is not
    /// changed afterwards.
    /// </summary>
    private string url = "http://game-api.example/build02/index.php";

	/// <summary>
	/// Appends phpSessionID as the s query parameter only when GameSystems holds one at
	/// construction time, so a Web created before the id exists keeps posting without it.
	/// </summary>
	public Web()
	{
		if ( Singleton<GameSystems>.Instance.phpSessionID != null )
		{
			url += "?s=" + Singleton<GameSystems>.Instance.phpSessionID;
		}
	}

	/// <summary>
	/// Polls the request once per frame, sorts its outcome into queryFailed and shows the matching
	/// error dialog itself, so callers only need to test the flag. Callers yield on it through
	/// StartCoroutine so they resume only after it has finished.
	/// </summary>
	private IEnumerator WaitForResponse( WWW www )
	{
		// Elapsed time comes from Time.time, so it follows the game clock and its time scale
		// rather than wall time; started at 10.0 with the default 15 seconds, the loop ends once
		// Time.time reaches 25.0.
		float startTime = Time.time;
		float elapsedTime = 0.0f;
		
		// Exits on completion, on any transport error, or on timeout, whichever comes first; until
		// then it yields one frame per pass.
		while( !www.isDone && www.error == null && elapsedTime < defaultTimeoutTime )
		{
			yield return null;
			elapsedTime = Time.time - startTime;
		}
			
		// Timeout is tested before the error, so a request that both timed out and reported an
		// error is handled as a timeout. This branch disposes the request, and the caller skips
		// reading its text because queryFailed is set.
		if( elapsedTime >= defaultTimeoutTime )
		{
			FSDebug.LogError("WaitForResponse : client timeout elapsed time == " + elapsedTime);
			queryFailed = true;
			www.Dispose();
			// Unlike the error branch below, no sync error is logged on timeout, only this dialog
			// and the debug message.
			Singleton<GameSystems>.Instance.DisplayErrorDialog( EErrorType.ServerSync );
		}
		else if( www.error != null )
		{
			FSDebug.LogError("WaitForResponse : error == " + www.error);
			queryFailed = true;
			Singleton<GameSystems>.Instance.DisplayErrorDialog( EErrorType.ServerSync );
			// lastCommand tells the sync-error log which request failed.
			Singleton<GameSystems>.Instance.DebugLogSyncError( lastCommand );
		}
		else
		{
			// The reply is trimmed and run through Crypt.SimpleTripleDesDecrypt here only to look
			// for status words; the API methods repeat both steps themselves before parsing.
			string wwwText = www.text.Trim();
			wwwText = Crypt.SimpleTripleDesDecrypt(wwwText);

			// Case-sensitive substring match on the whole reply, so any text containing the word
			// timeout anywhere counts as an expired session and is not parsed.
			if( wwwText.Contains("timeout") )
			{
				FSDebug.Log("WaitForResponse : server timeout");

				queryFailed = true;

				Singleton<GameSystems>.Instance.DisplayErrorDialog( EErrorType.ServerSessionExpired );
			}
			else if( wwwText.Contains("maintenance") )
			{
                // Checked only after timeout, so a reply containing both words shows just the
                // session-expired dialog; the maintenance reply text goes to the sync-error log
                // together with the command name.
                FSDebug.LogError( "WaitForResponse : maintenance" );

				queryFailed = true;

				Singleton<GameSystems>.Instance.DebugLogSyncError( lastCommand + " " + wwwText );

				Singleton<GameSystems>.Instance.DisplayErrorDialog( EErrorType.ServerMaintenance );
			}
			else 
			{
				// An empty reply is logged and shows the Unknown dialog, yet queryFailed is still
				// cleared below, so the calling method goes on to parse the empty text.
				if( wwwText == string.Empty )
				{
					Singleton<GameSystems>.Instance.DebugLogSyncError( lastCommand + " " + wwwText );
					Singleton<GameSystems>.Instance.DisplayErrorDialog( EErrorType.Unknown );
					FSDebug.LogError( "Web query returned empty" );
				}

				// The only place queryFailed becomes false: every non-empty reply without either
				// status word ends here, and so does an empty one.
				queryFailed = false;
			}
		}
	}

	#region API Calls
	
	/// <summary>
	/// First data request of a session: sends the stored user id, the given unique id and the
	/// platform player ids. appleId is always sent empty here; googleId stays empty unless the
	/// local player info and its playerId are both non-null.
	/// </summary>
	public IEnumerator StartingData( string userUniqId )
	{
		queryReady = false;

		string appleId = string.Empty;
		string googleId = string.Empty;

		GPGPlayerInfo gpg = PlayGameServices.getLocalPlayerInfo();
		if( gpg != null && gpg.playerId != null )
		{
			googleId = gpg.playerId;
		}

		WWWForm wform = new WWWForm();
		// Field a names the server action in every request; the keys and action strings are sent
		// exactly as written, so changing their spelling or case changes what the server receives.
		WWWAddFieldCrypt( ref wform, "a", "startingData" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "userUniqId", userUniqId );
		WWWAddFieldCrypt( ref wform, "appleId", appleId );
		WWWAddFieldCrypt( ref wform, "googleId", googleId );
		
		// Set before posting so that a failure during the wait is logged under this name.
		lastCommand = "StartingData";
		// Passing a form makes WWW send a POST with these fields to url; the request starts at
		// construction.
		WWW httpResponse = new WWW( url, wform );
		
		// WaitForResponse runs on the GameSystems component, and yielding its Coroutine resumes
		// this method only after queryFailed has been set.
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			// httpResponse.text is read again rather than reused from WaitForResponse, so the
			// decrypt step runs a second time; FSDebug then logs the whole plaintext reply.
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("Web:" + http);
			// JSONParse stores json and shows a dialog when result is false, but queryReady is set
			// true regardless, so a caller that needs the outcome reads json's result itself.
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator StaticData()
	{
		// Sends only the action field; like the other calls without a user id, the only request
		// context it carries besides the action is whatever the constructor appended to url.
		queryReady = false;
		
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "staticData" );
		
		lastCommand = "StaticData";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("Web:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	//==============================================
	//
	// USER
	//
	//==============================================
	
	public IEnumerator UserCheckIDExists( string userUniqId, string appleId, string googleId )
	{
		// Sends the unique id under uniqid in lower case, while UserCreateAccount uses uniqId;
		// each action's field names are posted as written, so they are not interchangeable.
		queryReady = false;
		
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "userCheckIDExists" );
		WWWAddFieldCrypt( ref wform, "uniqid", userUniqId );
		WWWAddFieldCrypt( ref wform, "appleId", appleId );
		WWWAddFieldCrypt( ref wform, "googleId", googleId );
		
		lastCommand = "UserCheckIDExists";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("Web:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator UserCreateAccount( int race, string userUniqId, string appleId, string googleId )
	{
		// race goes through the int overload of WWWAddFieldCrypt, so it is posted as its decimal
		// text passed through Crypt.SimpleTripleDes like every other value.
		queryReady = false;
		
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "userCreateAccount" );
		WWWAddFieldCrypt( ref wform, "race", race );
		WWWAddFieldCrypt( ref wform, "uniqId", userUniqId );
		WWWAddFieldCrypt( ref wform, "appleId", appleId );
		WWWAddFieldCrypt( ref wform, "googleId", googleId );
		
		lastCommand = "UserCreateAccount";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("Web:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator UserLogout()
	{
		// Clears queryReady and sends only the action; no user id is included in this form.
		queryReady = false;
		
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "userLogout");
		
		lastCommand = "UserLogout";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("Web:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator UserKeepConnectionAlive()
	{
		// Same flow as UserLogout with a different action; the form is identical on every call, so
		// only the session in url and the timing vary.
		queryReady = false;
		
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "userKeepConnectionAlive" );
		
		lastCommand = "UserKeepConnectionAlive";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("Web:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator CampaignCompleteMission( int missionId, int level, int foodTaken, int metalTaken )
	{
		// Reports a finished mission with its level and the food and metal taken; each int is
		// posted as text and the user id comes from the stored player data.
		queryReady = false;

		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "campaignCompleteMission");
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "missionid", missionId );
		WWWAddFieldCrypt( ref wform, "level", level );
		WWWAddFieldCrypt( ref wform, "foodTaken", foodTaken );
		WWWAddFieldCrypt( ref wform, "metalTaken", metalTaken );
		
		lastCommand = "CampaignCompleteMission";
		
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("Web:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator UserSetName( string name )
	{
		// The name goes through the string overload, so it is passed through Crypt.SimpleTripleDes
		// unless it is empty, in which case an empty field is posted as is.
		queryReady = false;
		
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "userSetName");
		WWWAddFieldCrypt( ref wform, "name", name );
		
		lastCommand = "UserSetName";
		
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("Web:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	//==============================================
	//
	// BASE
	//
	//==============================================
	
	public IEnumerator BaseLayout()
	{
		// From here on the calls do not clear queryReady before posting; they only set it true
		// after a parse, so a caller cannot use it alone to tell this request from an earlier one.
		WWWForm wform = new WWWForm();
		// The action is base while lastCommand says BaseLayout, so log entries and server action
		// names differ for this call.
		WWWAddFieldCrypt( ref wform, "a", "base" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		
		lastCommand = "BaseLayout";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("Web:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	//Buildings
	
	public IEnumerator BuildingAdd( int nType, int nLoc, int nOre = 0 )
	{
		
		// Always sends level 0 for a new building; nOre defaults to 0 when the caller leaves it
		// out.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "add" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "type", nType );
		WWWAddFieldCrypt( ref wform, "loc", nLoc );
		WWWAddFieldCrypt( ref wform, "level", 0 );
		WWWAddFieldCrypt( ref wform, "ore", nOre );
		
		lastCommand = "BuildingAdd";
		
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			// These calls log with the prefix HTTP RESPONSE instead of Web, but the logged content
			// is the same plaintext reply.
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator BuildingStartUpgrade( int nType, int nLoc, int nOre )
	{
		
		// Action lvl takes the same type, loc and ore fields as add but no level, and ore has no
		// default here.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "lvl" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "type", nType );
		WWWAddFieldCrypt( ref wform, "loc", nLoc );
		WWWAddFieldCrypt( ref wform, "ore", nOre );
		
		lastCommand = "BuildingStartUpgrade";
		
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator BuildingCancelUpgrade( int nType, int nLoc)
	{
		// This action sends the position under location rather than loc.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "buildingCancelUpgrade" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "type", nType );
		WWWAddFieldCrypt( ref wform, "location", nLoc );
		
		lastCommand = "BuildingCancelUpgrade";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator BuildingMove( int nType, int nLocFrom, int nLocTo )
	{
		// Sends both the source and the target position, with type naming the building; the user
		// id comes from the stored player data.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "move" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "type", nType );
		WWWAddFieldCrypt( ref wform, "locFrom", nLocFrom );
		WWWAddFieldCrypt( ref wform, "locTo", nLocTo );
		
		lastCommand = "BuildingMove ";
		
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator BuildingCollection( int nType, int nLoc )
	{
		// Action collect addresses one building by type and position; no amount is sent.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "collect" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "type", nType );
		WWWAddFieldCrypt( ref wform, "loc", nLoc );
		
		lastCommand = "BuildingCollection";
		
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator BuildingSpeedUp( int nType, int nLoc )
	{
		// Identified by type and loc like collect; no ore amount is posted with it.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "speedup" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "type", nType );
		WWWAddFieldCrypt( ref wform, "loc", nLoc );
		
		lastCommand = "BuildingSpeedUp";
		
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator BuildingCheckUpgrades( )
	{
		// Takes no building arguments; the form holds only the action and the user id.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "checkUpgrades" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		
		lastCommand = "BuildingCheckUpgrades";
		
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}

	public IEnumerator BuildingRepairAll( )
	{
		// Takes no building arguments, only the user id, under action buildingRepairAll.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "buildingRepairAll" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		
		lastCommand = "BuildingRepairAll";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator BuildingSetDestroyed( int nType, int nLoc, int nDestroyed )
	{
		// nDestroyed is an int posted under bDestroyed as its decimal text, so 1 is sent as the
		// text 1 and 0 as the text 0.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "buildingSetDestroyed" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "type", nType );
		WWWAddFieldCrypt( ref wform, "loc", nLoc );
		WWWAddFieldCrypt( ref wform, "bDestroyed", nDestroyed );
		
		lastCommand = "BuildingSetDestroyed";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	//Units
	
	public IEnumerator UnitStartTraining( int nType, int nLoc, int nAmount, int nOre = 0 )
	{
		
		// amount is the unit count and ore defaults to 0; all four ints are posted as decimal
		// text.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "unitTrain" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "type", nType );
		WWWAddFieldCrypt( ref wform, "loc", nLoc );
		WWWAddFieldCrypt( ref wform, "amount", nAmount );
		WWWAddFieldCrypt( ref wform, "ore", nOre );
		
		lastCommand = "UnitStartTraining";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator UnitProcessTrainingQueue( )
	{
		// Takes no arguments besides the stored user id.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "unitProcessTrainingQueue" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		
		lastCommand = "UnitProcessTrainingQueue";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator UnitCancelTraining( int nType, int nLoc, int nAmount )
	{
		
		// Mirrors UnitStartTraining without the ore field, under action unitCancelTrain.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "unitCancelTrain" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "type", nType );
		WWWAddFieldCrypt( ref wform, "loc", nLoc );
		WWWAddFieldCrypt( ref wform, "amount", nAmount );
		
		lastCommand = "UnitCancelTraining";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator UnitSpeedUpTraining( int nLoc )
	{
		
		// Only the position is sent, with no unit type or amount.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "unitTrainingSpeedup" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "loc", nLoc );
		
		lastCommand = "UnitSpeedUpTraining";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator UnitStartUpgrade( int nType, int nOre = 0 )
	{
		// Keyed by unit type alone with no position; nOre defaults to 0.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "unitStartUpgrade" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "type", nType );
		WWWAddFieldCrypt( ref wform, "ore", nOre );
		
		lastCommand = "UnitStartUpgrade";
		WWW httpResponse = new WWW( url, wform );

		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator UnitCheckUpgrades()
	{
		// Sends only the action and the user id, with no unit argument.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "unitCheckUpgrades" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		
		lastCommand = "UnitCheckUpgrades";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator UnitUpgradeSpeedup( int nType )
	{
		// Addresses one unit type; no ore amount is posted.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "unitUpgradeSpeedup" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "type", nType );
		
		lastCommand = "UnitUpgradeSpeedup";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	//Conflict
	
	public IEnumerator AttackStart( int nDefenderId = 0, int nOre = 0 )
	{
		// Both arguments default to 0, so a call with no arguments posts defenderid 0 and ore 0;
		// the user id is also written to the debug log before posting.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "attackStart" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "defenderid", nDefenderId );
		WWWAddFieldCrypt( ref wform, "ore", nOre );
		
		FSDebug.Log( "AttackStart userid : " + Singleton<GameSystems>.Instance.playerData.userId );
		
		lastCommand = "AttackStart";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator AttackCommit( int attackId, int defenderId )
	{
		// Unlike most calls it posts no user id, only the attack and defender ids.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "attackCommit" );
		WWWAddFieldCrypt( ref wform, "attackid", attackId );
		WWWAddFieldCrypt( ref wform, "defenderid", defenderId );
		
		lastCommand = "AttackCommit";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator AttackCancel( int defenderId )
	{
		// The caller's own id is posted under attackerid here rather than userid.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "attackCancel" );
		WWWAddFieldCrypt( ref wform, "attackerid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "defenderid", defenderId );
		
		lastCommand = "AttackCancel";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator AttackEnd( int nAttackId, int nDefenderId )
	{
		// Sends the user id together with the attack and defender ids.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "attackEnd" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "attackid", nAttackId );
		WWWAddFieldCrypt( ref wform, "defenderid", nDefenderId );
		
		lastCommand = "AttackEnd";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator AttackAddUnit( int nAttackID,int nType,int nLevel,int nCount, float fLocX, float fLocY, int nTime )
	{
		// Posts one unit placement: type, level, count, position and an int time, all tied to the
		// attack id.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "attackAddUnit" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "attackid", nAttackID );
		WWWAddFieldCrypt( ref wform, "type", nType );
		WWWAddFieldCrypt( ref wform, "level", nLevel );
		WWWAddFieldCrypt( ref wform, "count", nCount );
		// The floats are formatted with the invariant culture and sent through the string
		// overload, so the decimal separator is a period on every device locale; 2.5 is posted as
		// 2.5, never 2,5.
		WWWAddFieldCrypt( ref wform, "locX", fLocX.ToString(CultureInfo.InvariantCulture) );
		WWWAddFieldCrypt( ref wform, "locY", fLocY.ToString(CultureInfo.InvariantCulture) );
		WWWAddFieldCrypt( ref wform, "time", nTime );
		
		lastCommand = "AttackAddUnit";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator AttackLog( )
	{
		// Sends only the action and the user id.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "attackLog" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		
		lastCommand = "AttackLog";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator AttackData( int nAttackId )
	{
		// Requests one attack by id for the stored user.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "attackData" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "attackid", nAttackId );
		
		lastCommand = "AttackData";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator AttackPostBattle( int nAttackId, int metalTaken, int foodTaken, int success, int prestige, int duration, string buildingsHealth, int unitsKilled, int medicsKilled )
	{
		// Posts the battle outcome; success is an int flag, and buildingsHealth is a preformatted
		// string sent as is, passed through Crypt.SimpleTripleDes unless it is empty.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "attackPostBattle" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "attackId", nAttackId );
		WWWAddFieldCrypt( ref wform, "metalTaken", metalTaken );
		WWWAddFieldCrypt( ref wform, "foodTaken", foodTaken );
		WWWAddFieldCrypt( ref wform, "success", success );
		WWWAddFieldCrypt( ref wform, "prestige", prestige );
		WWWAddFieldCrypt( ref wform, "duration", duration );
		WWWAddFieldCrypt( ref wform, "buildingsHealth", buildingsHealth );
		WWWAddFieldCrypt( ref wform, "unitsKilled", unitsKilled );
		WWWAddFieldCrypt( ref wform, "medicsKilled", medicsKilled );
		
		lastCommand = "AttackPostBattle";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	//Store
	
	public IEnumerator BuyShield( int nHours )
	{
		// nHours is posted as a whole number of hours under hours.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "buyShield" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "hours", nHours );
		
		lastCommand = "BuyShield";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator BuyBoost( int nBoost )
	{
		// nBoost is posted as the boost number under boost.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "buyBoost" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "boost", nBoost );
		
		lastCommand = "BuyBoost";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}

	public IEnumerator BuyBuildingBoost( int type, int level, int location )
	{
		// Uses location, as BuildingCancelUpgrade does, and also posts the building level.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "buyBuildingBoost" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "type", type );
		WWWAddFieldCrypt( ref wform, "level", level );
		WWWAddFieldCrypt( ref wform, "location", location );
		
		lastCommand = "BuyBuildingBoost";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator BuySwitchTeams()
	{
		// The server action is switchTeams, while the method and lastCommand say BuySwitchTeams.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "switchTeams" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		
		lastCommand = "BuySwitchTeams";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator BuyResource( int nResource, int nPercent )
	{
		// Both values are ints, so the percentage is posted as a whole number, for example 25 as
		// the text 25.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "buyResource" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "resource", nResource );
		WWWAddFieldCrypt( ref wform, "percent", nPercent );
		
		lastCommand = "BuyResource";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator BuyOre( int nAmount, string productId = "", string transactionId = "", string transactionReceipt = "" )
	{
		// The purchase fields default to empty strings, which the string overload posts without
		// passing them through Crypt, so a call with only an amount sends three empty fields.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "buyOre" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "amount", nAmount );
		WWWAddFieldCrypt( ref wform, "productId", productId );
		WWWAddFieldCrypt( ref wform, "transactionId", transactionId );
		WWWAddFieldCrypt( ref wform, "transactionReceipt", transactionReceipt );
		
		lastCommand = "BuyOre";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator BuyEngineer()
	{
		// Sends only the action and the user id.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "buyEngineer" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		
		lastCommand = "BuyEngineer";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	//Debris
	
	public IEnumerator DebrisStartCollecting( int nType, int nLoc, int nOre )
	{
		
		// Addresses one piece of debris by type and position; ore has no default here.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "debrisStartCollect" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "type", nType );
		WWWAddFieldCrypt( ref wform, "loc", nLoc );
		WWWAddFieldCrypt( ref wform, "ore", nOre );
		
		lastCommand = "DebrisStartCollecting";
		WWW httpResponse = new WWW( url, wform );

		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator DebrisCancelCollecting( int nType, int nLoc )
	{
		// Same type and position fields as the start call, without ore.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "debrisCancelCollect" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "type", nType );
		WWWAddFieldCrypt( ref wform, "loc", nLoc );
		
		lastCommand = "DebrisCancelCollecting";
		
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator DebrisCompleteCollecting( int nType, int nLoc )
	{
		
		// Same fields as the cancel call under action debrisCompleteCollect.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "debrisCompleteCollect" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "type", nType );
		WWWAddFieldCrypt( ref wform, "loc", nLoc );
		
		lastCommand = "DebrisCompleteCollecting";
		WWW httpResponse = new WWW( url, wform );

		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator DebrisSpeedUp( int nType, int nLoc )
	{
		// Same fields as the cancel call under action debrisSpeedUp.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "debrisSpeedUp" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "type", nType );
		WWWAddFieldCrypt( ref wform, "loc", nLoc );
		
		lastCommand = "DebrisSpeedUp";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	//Goals
	
	public IEnumerator GoalsUpdate( int nType, int nLoc )
	{
		// Posts a type and a position for the stored user.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "goalsUpdate" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "type", nType );
		WWWAddFieldCrypt( ref wform, "loc", nLoc );
		
		lastCommand = "GoalsUpdate";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator GoalClaimDaily( string goalString )
	{
		// The goal is identified by a string, posted under goalString through the string overload.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "goalClaimDaily" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "goalString", goalString );
		
		lastCommand = "GoalClaimDaily";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}

	public IEnumerator GoalClaimWeekly( string goalString )
	{
		// Same form as GoalClaimDaily except for the action name.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "goalClaimWeekly" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "goalString", goalString );
		
		lastCommand = "GoalClaimWeekly";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	//Achievements
	
	public IEnumerator AchievementClaim( string achievementString, int nLevel = 1 )
	{
		// nLevel defaults to 1 and is posted with the achievement string.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "claimAchievement" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "achievementString", achievementString );
		WWWAddFieldCrypt( ref wform, "level", nLevel );
		
		lastCommand = "AchievementClaim";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	//Tutorial
	
	public IEnumerator TutorialSetStage( int nStage )
	{
		// Posts the stage number for the stored user.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "tutorialSetStage" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "stage", nStage );
		
		// This lastCommand embeds the stage and user id with no space before the stage, so stage 3
		// for user 42 reads TutorialSetStage3 for 42.
		lastCommand = "TutorialSetStage" + nStage + " for " + Singleton<GameSystems>.Instance.playerData.userId;
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	//Conflicts
	
	public IEnumerator ConflictUpdateContribution( int foodLevel, int metalLevel, int oreLevel, int nUseOre = 0 )
	{
		// nUseOre defaults to 0 and is posted under useOre with the three levels.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "conflictUpdateContribution" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "foodLevel", foodLevel );
		WWWAddFieldCrypt( ref wform, "metalLevel", metalLevel );
		WWWAddFieldCrypt( ref wform, "oreLevel", oreLevel );
		WWWAddFieldCrypt( ref wform, "useOre", nUseOre );
		
		lastCommand = "ConflictUpdateContribution";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator ConflictGetCurrentState()
	{
		// Sends only the action; ParseJSONConflictStateData reads a conflict state from ten fixed
		// positions.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "conflictGetCurrentState" );
		
		lastCommand = "ConflictGetCurrentState";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator ConflictGetPreviousState()
	{
		// Sends only the action, as ConflictGetCurrentState does.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "conflictGetPreviousState" );
		
		lastCommand = "ConflictGetPreviousState";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator ConflictGetUserInfo()
	{
		// Sends only the action, with no user id in the form.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "conflictGetUserInfo" );
		
		lastCommand = "ConflictGetUserInfo";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator GoalGetCurrent()
	{
		// lastCommand is spelled goalGetCurrent in lower case, unlike the other command names.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "goalGetCurrent" );
		
		lastCommand = "goalGetCurrent";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator GetVersion()
	{
		// Sends only the action field.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "version" );
		
		lastCommand = "GetVersion";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}

	public IEnumerator DebugBaseCopy( int nFromId, int nToId )
	{
		// Posts two ids and no user id.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "copybase" );
		WWWAddFieldCrypt( ref wform, "fromId", nFromId );
		WWWAddFieldCrypt( ref wform, "toId", nToId );
		
		lastCommand = "DebugBaseCopy";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	public IEnumerator DebugServerTest( )
	{
		// Sends only the action field.
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "servertest" );
		
		lastCommand = "DebugServerTest";
		WWW httpResponse = new WWW( url, wform );
		
		yield return Singleton<GameSystems>.Instance.StartCoroutine( WaitForResponse( httpResponse ) );
		
		if( !queryFailed )
		{
			string http = httpResponse.text;
			http = Crypt.SimpleTripleDesDecrypt(http.Trim());
			FSDebug.Log ("HTTP RESPONSE:" + http);
			JSONParse(http);
			queryReady = true;
		}
	}
	
	/// <summary>
	/// Posts an error text and yields the WWW itself, so the coroutine ends when the request
	/// completes, but it bypasses WaitForResponse: queryFailed, queryReady and json are left alone,
	/// no reply is read and no dialog is shown. It still overwrites lastCommand.
	/// </summary>
	public IEnumerator DebugSyncError( string post )
	{
		WWWForm wform = new WWWForm();
		WWWAddFieldCrypt( ref wform, "a", "syncError" );
		WWWAddFieldCrypt( ref wform, "userid", Singleton<GameSystems>.Instance.playerData.userId );
		WWWAddFieldCrypt( ref wform, "error", post );
		
		lastCommand = "DebugSyncError";
		WWW httpResponse = new WWW( url, wform );
		
		yield return httpResponse;
	}
	
	#endregion

	#region JSON Parse methods

	/// <summary>
	/// Fills a preallocated float matrix from an array of arrays. The output's dimensions set the
	/// loop bounds, so the JSON needs at least that many rows and columns and extra ones are
	/// ignored; for a float[2,3], cells read node[0][0..2] then node[1][0..2].
	/// </summary>
	public static void ParseJSONArray2DAsFloat( float[,] outArray, JSONNode node )
	{
		for( int r = 0 ; r < outArray.GetLength(0); r++ )
		{
			for( int c = 0; c < outArray.GetLength(1); c++ )
			{
				outArray[r,c] = node.AsArray[r].AsArray[c].AsFloat;
			}
		}
	}

	/// <summary>
	/// Same walk as ParseJSONArray2DAsFloat, reading each cell with AsInt.
	/// </summary>
	public static void ParseJSONArray2D( int[,] outArray, JSONNode node )
	{
		for( int r = 0 ; r < outArray.GetLength(0); r++ )
		{
			for( int c = 0; c < outArray.GetLength(1); c++ )
			{
				outArray[r,c] = node.AsArray[r].AsArray[c].AsInt;
			}
		}
	}
	
	/// <summary>
	/// The loop length comes from outArray, so an int[4] reads node elements 0 to 3 whatever the
	/// JSON length.
	/// </summary>
	public static void ParseJSONArray1D( int[] outArray, JSONNode node )
	{
		for( int i = 0 ; i < outArray.GetLength(0); i++ )
		{
			outArray[i] = node.AsArray[i].AsInt;
		}
	}

	/// <summary>
	/// Same as ParseJSONArray1D but reads each element with AsFloat.
	/// </summary>
	public static void ParseJSONArray1DAsFloat( float[] outArray, JSONNode node )
	{
		for( int i = 0 ; i < outArray.GetLength(0); i++ )
		{
			outArray[i] = node.AsArray[i].AsFloat;
		}
	}

	/// <summary>
	/// Each row is a flat array: element 0 is the name, 1 to 3 the totals, 4 to 6 the rewards and 7
	/// to 9 the points for three levels. Entries are stored by name through the indexer, so a
	/// repeated name overwrites the earlier entry and keys absent from the JSON remain.
	/// </summary>
	public static void ParseJSONAchievementList( Dictionary<string,AchievementManager.Achievement> outArray, JSONNode node )
	{	
		int arrayLength = node.Count;
		string achName = string.Empty;
	
		for( int i = 0; i < arrayLength; i++)
		{
			// Fresh arrays for every row, because each Achievement holds references to them;
			// reusing one set would leave every entry sharing the last row's values.
			int[] total = new int[3];
			int[] reward = new int[3];
			int[] points = new int[3];
		
			// The string conversion yields the node's value without the JSON quotes that ToString
			// keeps.
			achName = (string)node.AsArray[i].AsArray[0];
		
			// For level 1, for instance, total reads element 2, reward element 5 and points
			// element 8.
			for(int level = 0; level < 3; level++)
			{
				total[level] 	= node.AsArray[i].AsArray[1+level].AsInt;
				reward[level] 	= node.AsArray[i].AsArray[4+level].AsInt;
				points[level] 	= node.AsArray[i].AsArray[7+level].AsInt;
			}
		
			outArray[achName] = new AchievementManager.Achievement{total = total, reward = reward, points = points};
		}
	}

	/// <summary>
	/// Rows are name, progress and rewarded; the same overwrite-by-name rule as the achievement
	/// list applies.
	/// </summary>
	public static void ParseJSONAchievementProgress( Dictionary<string,AchievementManager.AchievementProgress> outArray, JSONNode node )
	{	
		int arrayLength = node.Count;
		string achName = string.Empty;
	
		for( int i = 0; i < arrayLength; i++)
		{
			achName 		  = (string)node.AsArray[i].AsArray[0];
			int progress 	  = node.AsArray[i].AsArray[1].AsInt;
			int rewarded 	  = node.AsArray[i].AsArray[2].AsInt;

			outArray[achName] = new AchievementManager.AchievementProgress{progress = progress, rewarded = rewarded};
		}
	}
	
	/// <summary>
	/// Reads exactly two goals, so goalProgress needs at least two slots and the node at least two
	/// rows; column 3 of each row is not read. Fields are written through the array element, so the
	/// stored entries change in place, and GoalManager is flagged once both are filled.
	/// </summary>
	public static void ParseJSONGoalProgress( GoalManager.GoalProgress[] goalProgress, JSONNode node )
	{
		for(int i=0;i<2;i++)
		{
			goalProgress[i].id = node[i][0].AsInt;
			goalProgress[i].typeid = node[i][1].AsInt;
			goalProgress[i].timeEnd = node[i][2].AsInt;
			goalProgress[i].type = node[i][4].AsInt;
			goalProgress[i].prestigeReward = node[i][5].AsInt;
			goalProgress[i].oreReward = node[i][6].AsInt;
			// ToString gives the node's JSON text, quotes included; removing every double quote
			// leaves the bare name, and any quote inside the name is removed as well.
			goalProgress[i].name = node[i][7].ToString().Replace("\"",string.Empty);
			goalProgress[i].progress = node[i][8].AsInt;
			goalProgress[i].rewarded = node[i][9].AsInt;
			goalProgress[i].target = node[i][10].AsInt;
		}
		
		GoalManager.Instance.InitialGoalsSet = true;
	}

	/// <summary>
	/// Places each row by its mission id, not by row order: column 1 holds the id and slot id minus
	/// one receives it, so mission 1 goes to slot 0 and mission 5 to slot 4. An id of 0 or above
	/// the array length throws IndexOutOfRangeException; slots without a row keep their old values.
	/// </summary>
	public static void ParseJSONCampaignData( PlayerData.CampaignData[] campaignData, JSONNode node )
	{
		int arrayLength = node.Count;
		for( int i = 0; i < arrayLength; i++)
		{
			SimpleJSON.JSONNode arrayElement = node[i];
			int missionId = arrayElement[1].AsInt;
			int index = missionId - 1;
			
			campaignData[index].missionId 		= missionId;
			campaignData[index].complete 		= arrayElement[2].AsInt;
			campaignData[index].foodTaken		= arrayElement[3].AsInt;
			campaignData[index].metalTaken 		= arrayElement[4].AsInt;
		}
	}

	/// <summary>
	/// Reads ten values in fixed order: state, human and alien wins, human food, metal and ore,
	/// alien food, metal and ore, then end time. Because the out struct is assigned field by field,
	/// these lines must cover every field of it or the code does not compile.
	/// </summary>
	public static void ParseJSONConflictStateData( out PlayerData.ConflictState conflictState, JSONNode node )
	{
		conflictState.state = node[0].AsInt;
		conflictState.humanWins = node[1].AsInt;
		conflictState.alienWins = node[2].AsInt;
		conflictState.humanFood = node[3].AsInt;
		conflictState.humanMetal = node[4].AsInt;
		conflictState.humanOre = node[5].AsInt;
		conflictState.alienFood = node[6].AsInt;
		conflictState.alienMetal = node[7].AsInt;
		conflictState.alienOre = node[8].AsInt;
		conflictState.endTime = node[9].AsInt;
		
		// Equal food or metal totals are broken by adding 1000 to the human side, so 500 against
		// 500 becomes 1500 against 500; equal ore totals are left alone.
		if( conflictState.humanFood == conflictState.alienFood )
		{
			conflictState.humanFood += 1000;
		}
		if( conflictState.humanMetal == conflictState.alienMetal )
		{
			conflictState.humanMetal += 1000;
		}
	}

	/// <summary>
	/// Only the win counts at positions 1 and 2 are read; a tie goes to Alien, so 3 wins each gives
	/// Alien and only a strictly higher human count gives Human.
	/// </summary>
	public static void ParseJSONConflictPreviousStateData( out Allegiance previousConflictVictor, JSONNode node )
	{
		int humanWins = node[1].AsInt;
		int alienWins = node[2].AsInt;
		
		previousConflictVictor = ( humanWins > alienWins ) ? Allegiance.Human : Allegiance.Alien;
	}

	/// <summary>
	/// The loop bound is the JSON length, so unitData needs at least as many slots as rows; column
	/// 0 is skipped, and isUpgrading is true for any nonzero value, such as 1 or 2.
	/// </summary>
	public static void ParseJSONUnitData( PlayerData.UnitData[] unitData, JSONNode node )
	{
		int arrayLength = node.Count;
		for( int i = 0; i < arrayLength; i++)
		{
			unitData[i].unitCount				= node.AsArray[i][1].AsInt;
			unitData[i].isUpgrading 		= System.Convert.ToBoolean( node.AsArray[i][2].AsInt );
			unitData[i].timeToUpgrade 		= node.AsArray[i][3].AsInt;
		}
	}

	/// <summary>
	/// Copies rows for the queue's current cell with a positive count into unitTrainingDataList, in
	/// JSON order from slot 0. The columns are archetype, count, time in seconds and cell index,
	/// and slots are overwritten, not added, so the list must already be long enough. Rows for
	/// cells 2, 5 and 2 with the queue on cell 2 fill slots 0 and 1; later slots keep old contents.
	/// </summary>
	public static void ParseJSONUnitTrainingQueue( PlayerData.TrainingQueue trainingQueue, JSONNode node )
	{
		int currentBarracksCellIndex = trainingQueue.barracksCellIndex;
		int arrayLength = node.Count;
		int unitTrainingDataIndex = 0;
		for( int i = 0; i < arrayLength; i++ )
		{
			int barracksCellIndex = node.AsArray[i][3].AsInt;
			int unitArchetype = node.AsArray[i][0].AsInt;
			int unitTrainingCount = node.AsArray[i][1].AsInt;
			int unitTrainingTimeInSeconds = node.AsArray[i][2].AsInt;

			if( currentBarracksCellIndex == barracksCellIndex && unitTrainingCount > 0 )
			{
				// The entry is read, changed and written back at the same index, which keeps the
				// change whether TrainingData is a value or a reference type.
				PlayerData.TrainingQueue.TrainingData trainingData = trainingQueue.unitTrainingDataList[unitTrainingDataIndex];
				trainingData.unitArchetype = (ActorManager.Archetype)unitArchetype;
				trainingData.unitTrainingCount = unitTrainingCount;
				trainingData.unitTrainingTimeInSeconds = unitTrainingTimeInSeconds;
				trainingQueue.unitTrainingDataList[unitTrainingDataIndex] = trainingData;
				unitTrainingDataIndex++;
			}
		}
	}

	/// <summary>
	/// Column 0 is skipped, amount comes from column 1, and onSale is true for any nonzero column
	/// 2; outArray must be at least as long as the JSON array.
	/// </summary>
	public static void ParseJSONOreData( GameData.OreData[] outArray, JSONNode node )
	{	
		int arrayLength = node.Count;
		for( int i = 0; i < arrayLength; i++)
		{
			// clear existing
			outArray[i] = new GameData.OreData();
			outArray[i].amount = node.AsArray[i][1].AsInt;
			outArray[i].onSale = System.Convert.ToBoolean( node.AsArray[i][2].AsInt );
		}
	}

	/// <summary>
	/// Reads columns 2, 3 and 5 of each row into spend type, cost and time, skipping the others;
	/// the values are taken before the slot is replaced, and outArray must be at least as long as
	/// the JSON array.
	/// </summary>
	public static void ParseJSONDebrisCollectData( GameData.DebrisCollectData[] outArray, JSONNode node )
	{	
		int arrayLength = node.Count;
		for( int i = 0; i < arrayLength; i++)
		{
			int resourceSpendType = node.AsArray[i][2].AsInt;
			int cost = node.AsArray[i][3].AsInt;
			int time = node.AsArray[i][5].AsInt;
			// clear existing
			outArray[i] = new GameData.DebrisCollectData();
			outArray[i].resourceSpendType = resourceSpendType;
			outArray[i].cost = cost;
			outArray[i].time = time;
		}
	}

	#endregion

	/// <summary>
	/// Parses the plaintext reply into json, then logs the whole text and shows the sync dialog
	/// when result is not true. It sends no failure signal back; the API methods set queryReady
	/// whatever the result.
	/// </summary>
	private void JSONParse( string http )
	{
		json = JSON.Parse( http );

		bool result = json["result"].AsBool;

		if ( result == false )
		{
			Singleton<GameSystems>.Instance.DebugLogSyncError( http );
			Singleton<GameSystems>.Instance.DisplayErrorDialog( EErrorType.ServerSync );
		}
	}

	#region Web Wrapper with Crypt
	
	/// <summary>
	/// The field name always goes through Crypt.SimpleTripleDes; the value does only when it is
	/// non-empty, so an empty string is posted as an empty field.
	/// </summary>
	void WWWAddFieldCrypt(ref WWWForm w, string name, string val )
	{
		name = Crypt.SimpleTripleDes(name);
		if( val != string.Empty )
		{
			val = Crypt.SimpleTripleDes(val);
		}
		w.AddField(name, val);
	}
	
	/// <summary>
	/// The int is turned into its decimal text first, so 42 is passed through Crypt.SimpleTripleDes
	/// as the text 42.
	/// </summary>
	void WWWAddFieldCrypt(ref WWWForm w, string name, int val )
	{
		w.AddField(Crypt.SimpleTripleDes(name), Crypt.SimpleTripleDes(val.ToString()));
	}
	
	void WWWAddFieldCrypt(ref WWWForm w, string name, float val )
	{
		// val.ToString() uses the current culture, so the decimal separator depends on the device
		// locale; AttackAddUnit formats its floats invariantly and uses the string overload
		// instead.
		w.AddField(Crypt.SimpleTripleDes(name), Crypt.SimpleTripleDes(val.ToString()));
	}
	
	#endregion
}
