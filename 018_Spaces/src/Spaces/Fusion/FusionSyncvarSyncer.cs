/*
 * Mirrors the bool, int, float and string sync variables of the NetworkVarSyncer objects found in
 * the scene into four networked Fusion arrays, and back again. Setup runs from Start. It collects
 * the non-null variables into four lists and subscribes to their change events. A list index is
 * the slot index in the matching array. A local change takes state authority, rewrites that type's
 * whole array from its list, pauses briefly and releases authority. When Fusion reports an array
 * change, the static callback passes it to the instance, which copies each slot back into the
 * local variables.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Fusion;
using Spaces.SyncVars;
using UnityEngine;
using UnityEngine.Scripting;


namespace Spaces.Fusion
{
  public class FusionSyncvarSyncer : NetworkBehaviour
  {
    bool isSetup = false;

    /// <summary>
    /// Slot i holds boolVars[i]. Set and Get index these arrays by list position, so the capacities
    /// of 64, 32, 32 and 8 bound how many variables of each type can be mirrored.
    /// </summary>
    [Networked(OnChanged = nameof(OnNetBoolArrayChanged)), Capacity(64)]
    public NetworkArray<NetworkBool> NetBoolArray { get; }

    [Networked(OnChanged = nameof(OnNetIntArrayChanged)), Capacity(32)]
    public NetworkArray<int> NetIntArray { get; }

    [Networked(OnChanged = nameof(OnNetFloatArrayChanged)), Capacity(32)]
    public NetworkArray<float> NetFloatArray { get; }

    [Networked(OnChanged = nameof(OnNetStringArrayChanged)), Capacity(8)]
    public NetworkArray<NetworkString<_128>> NetStringArray { get; }

    /// <summary>
    /// Filled by Setup in discovery order: first the syncer order from FindObjectsOfType, then each
    /// syncer's own list order. The index is the only link to a network slot, so peers must build
    /// the same order for values to reach the right variables.
    /// </summary>
    public List<BoolVar> boolVars = new List<BoolVar>();
    public List<IntVar> intVars = new List<IntVar>();
    public List<FloatVar> floatVars = new List<FloatVar>();
    public List<StringVar> stringVars = new List<StringVar>();

    private void Start()
    {
      Setup();
    }

    private void Setup()
    {
      if (isSetup)
      {
        Debug.Log("Setup ignored, already set up.");
        return;
      }
      
      Debug.Log("Setting up VarSyncer as client");
      var syncVars = FindObjectsOfType<NetworkVarSyncer>();
      foreach (var networkVarSyncer in syncVars)
      {
        Debug.Log("Found NetworkVarSyncer on Object: " + networkVarSyncer.gameObject.name);

        foreach (var boolVar in networkVarSyncer.boolSyncVars)
        {
          if (boolVar != null)
          {
            boolVars.Add(boolVar);
            boolVar.onValueChanged += OnLocalBoolVarChanged;
          }
        }
        foreach (var intVar in networkVarSyncer.intSyncVars)
        {
          if (intVar != null)
          {
            intVars.Add(intVar);
            intVar.onValueChanged += OnLocalIntVarChanged;
          }
        }
        foreach (var floatVar in networkVarSyncer.floatSyncVars)
        {
          if (floatVar != null)
          {
            floatVars.Add(floatVar);
            floatVar.onValueChanged += OnLocalFloatVarChanged;
          }
        }
        foreach (var stringVar in networkVarSyncer.stringSyncVars)
        {
          if (stringVar)
          {
            stringVars.Add(stringVar);
            stringVar.onValueChanged += OnLocalStringVarChanged;
          }
        }
      }
    }

    /// <summary>
    /// Sits between writing the arrays and releasing authority, so the writes are made while this
    /// peer still holds authority.
    /// </summary>
    static async Task ReplicationDelay()
    {
      await Task.Delay(10);
    }
    
    /// <summary>
    /// Runs on the peer whose variable changed. newValue is not used. Once WaitForStateAuthority
    /// returns, every slot is rewritten from the current list values. For example, with three bool
    /// variables, slots 0 to 2 are set and the other slots keep their old values. The int, float
    /// and string handlers below follow the same steps.
    /// </summary>
    public async void OnLocalBoolVarChanged(bool newValue) // local
    {
      Debug.Log("OnLocalBoolVarChanged / Sync Local To Network");

      bool hasAuthority = await Object.WaitForStateAuthority();
      
      for (int i = 0; i < boolVars.Count; i++)
      {
        NetBoolArray.Set(i, boolVars[i].Value);
      }

      await ReplicationDelay();
      
      Object.ReleaseStateAuthority();
    }

    public async void OnLocalIntVarChanged(int newValue) // local
    {
      Debug.Log("OnLocalIntVarChanged / Sync Local To Network");

      bool hasAuthority = await Object.WaitForStateAuthority();
      
      for (int i = 0; i < intVars.Count; i++)
      {
        NetIntArray.Set(i, intVars[i].Value);
      }

      await ReplicationDelay();
      
      Object.ReleaseStateAuthority();
    }

    public async void OnLocalFloatVarChanged(float newValue) // local
    {
      Debug.Log("OnLocalFloatVarChanged / Sync Local To Network");

      bool hasAuthority = await Object.WaitForStateAuthority();

      for (int i = 0; i < floatVars.Count; i++)
      {
        NetFloatArray.Set(i, floatVars[i].Value);
      }

      await ReplicationDelay();
      
      Object.ReleaseStateAuthority();
    }

    public async void OnLocalStringVarChanged(string newValue) // local
    {
      Debug.Log("OnLocalStringVarChanged / Sync Local To Network");

      bool hasAuthority = await Object.WaitForStateAuthority();

      for (int i = 0; i < stringVars.Count; i++)
      {
        NetStringArray.Set(i, (NetworkString<_128>)stringVars[i].Value);
      }

      await ReplicationDelay();
      
      Object.ReleaseStateAuthority();
    }
    
    private void Update()
    {

    }



    /// <summary>
    /// Fusion calls this static callback, named in NetBoolArray's attribute, when the array
    /// changes. changed.Behaviour is the instance whose array changed. [Preserve] keeps Unity's
    /// code stripping from removing a method that is referenced only by name.
    /// </summary>
    [Preserve]
    protected static void OnNetBoolArrayChanged(Changed<FusionSyncvarSyncer> changed)
    {
      Debug.Log("OnNetBoolArrayChanged");

      changed.Behaviour.SyncBoolNetworkToLocal();
    }

    /// <summary>
    /// Copies slot i into boolVars[i] for each listed variable and ignores slots past the list
    /// count. The int, float and string versions below do the same for their arrays.
    /// </summary>
    public void SyncBoolNetworkToLocal() // network
    {
      for (int i = 0; i < boolVars.Count; i++)
      {
        boolVars[i].ChangeValue(NetBoolArray.Get(i));
      }
    }
    
    [Preserve]
    protected static void OnNetIntArrayChanged(Changed<FusionSyncvarSyncer> changed)
    {
      Debug.Log("OnNetIntArrayChanged");

      changed.Behaviour.SyncIntNetworkToLocal();
    }

    public void SyncIntNetworkToLocal() // network
    {
      for (int i = 0; i < intVars.Count; i++)
      {
        intVars[i].ChangeValue(NetIntArray.Get(i));
      }
    }

    
    [Preserve]
    protected static void OnNetFloatArrayChanged(Changed<FusionSyncvarSyncer> changed)
    {
      Debug.Log("OnNetFloatArrayChanged");

      changed.Behaviour.SyncFloatNetworkToLocal();
    }

    public void SyncFloatNetworkToLocal() // network
    {
      for (int i = 0; i < floatVars.Count; i++)
      {
        floatVars[i].ChangeValue(NetFloatArray.Get(i));
      }
    }

    
    [Preserve]
    protected static void OnNetStringArrayChanged(Changed<FusionSyncvarSyncer> changed)
    {
      Debug.Log("OnNetStringArrayChanged");

      changed.Behaviour.SyncStringNetworkToLocal();
    }

    public void SyncStringNetworkToLocal()
    {
      for (int i = 0; i < stringVars.Count; i++)
      {
        // ToString turns the network string back into a managed string before it is applied.
        stringVars[i].ChangeValue(NetStringArray.Get(i).ToString());
      }
    }
  }
}
