using System; 
using System.Collections;
using UnityEngine;

namespace CrazyMinnow.SALSA
{
#region Documentation
/// \class RandomEyes2D 
/// \brief
/// Macro-level 2D eye behaviors and functionality including: eye independence; random eye blinks; random, multiple-
/// directional eye movements; random target tracking; global character focus; sprite-order in layer assignment; and
/// more.
/// \detail
/// Handling the random eye animations outside of the body behaviors that create unity keeps the code modular. This 
/// allows your eye controller to be as simple or complex as desired and also tightens the breaks on any of these 
/// behaviors as to what is being affected when controls for other behaviors are editted.
/// \note
/// Because this script uses randomized behaviors, it is recommended that AutoSave setting are disabled while testing in 
/// the Editor.\n\n
/// \sa RandomEyes3D, SalsaLipSync, SalsaLipSync3D, SalsaLipSync2D
#endregion
[AddComponentMenu("Crazy Minnow Studio/SALSA/RandomEyes2D")]
public class RandomEyes2D : MonoBehaviour {
// PUBLIC PROPERTIES -------------------
#region PublicProperties
    #region Documentation
    /// \property singleton
    /// \brief
    /// <hr />
    /// instance -- singleton
    /// 
    /// <summary>Singleton reference.</summary>
    /// \porp_table
    /// <tr><td>data type</td>       <td>RandomEyes2D</td> </tr> 
    /// <tr><td>default</td>         <td>self</td>          </tr>
    /// \endporp_table
    /// 
    /// VALID AT RUNTIME
    /// \note
    /// Supports lowercase instance reference for backwards compatibility as well as standard Unity c# compliant naming
    /// conventions.
    /// \sa eyeCount
    #endregion
    public static RandomEyes2D instance;
    ////////////////////////////////////////////////////
    #region Documentation
    /// \property sprRend
    /// \brief
    /// <hr />
    /// SpriteRend -- Enumeration
    /// 
    /// <summary>Specific 2D sprite-renderer options.</summary>
    /// 
    /// \arg \c Character the overall, full character rename
    /// \arg \c Eyes the character's eyes
    /// \arg \c EyeLids the character's eyelids    
    /// 
    /// \sa character, eyes, eyeLids
    #endregion
    public enum SpriteRend
    {
        Character,
        Eyes,
        EyeLids
    }
    ////////////////////////////////////////////////////
    public SpriteRenderer[]     eyes            = new SpriteRenderer[0];    //<! eye(s) RBC per face
    public int                  eyeLayer        = 1;                        //<! sprite-layer for each eye
    public SpriteRenderer[]     eyeLids         = new SpriteRenderer[0];    //<! eyelid(s) RBC per face
    public int                  eyeLidLayer     = 2;                        //<! sprite-layer for each of the eyelids
    #region Documentation
    /// \property character
    /// \brief
    /// <hr />
    ///     
    /// <summary>A referenced to character's render.</summary>
    /// 
    /// The overall face render. Technically, any of the other eye and eyelid render settings are unnecessary if all of
    /// the sprites are assembled into a full character render. This reference allows inclusion of controlling the entire
    /// character sprite-layer without modifying the render of the entire character.
    /// 
    /// \porp_table
    /// 
    /// <tr bgcolor="#F0F0F0"><td>data type</td>                       <td>SpriteRenderer</td>         </tr>
    /// <tr bgcolor="#e1e1e1"><td>default</td>                         <td>null</td>                   </tr>
    /// <tr bgcolor="#F0F0F0"><td>default add to character</td>        <td>SpriteRenderer</td>         </tr>    
    /// \endporp_table
    /// 
    /// VALID AT EDITOR TIME \n
    /// \sa characterLayer
    #endregion
    public SpriteRenderer       character       = null;                     //<! full character render reference
    #region Documentation
    /// \property characterLayer
    /// \brief
    /// <hr />
    ///     
    /// <summary>The overall face order-in-layer.</summary>
    /// 
    /// The overall face order-in-layer. Technically, any of the other eye and eyelid order-in-layer settings are
    /// unnecessary if all of the sprites are assembled into a full character render. This setting allows inclusion of
    /// controlling the entire character sprite-layer without modifying the layer of the entire character.
    /// 
    /// \porp_table
    /// 
    /// <tr bgcolor="#F0F0F0"><td>data type</td>                       <td>int</td>                    </tr>
    /// <tr bgcolor="#e1e1e1"><td>default</td>                         <td>0</td>                    </tr>    
    /// \endporp_table
    /// 
    /// VALID AT RUNTIME, VALID AT EDITOR TIME \n
    /// \sa character
    #endregion
    public int                 characterLayer   = 0;                        //<! order-in-layer of the overall face
    #region Documentation
    /// \property eyeCount
    /// \brief
    /// <hr />
    ///     
    /// <summary>The total number of eyes.</summary>
    /// 
    /// \porp_table
    /// 
    /// <tr bgcolor="#F0F0F0"><td>data type</td>                       <td>int</td>                    </tr>
    /// <tr bgcolor="#e1e1e1"><td>default</td>                         <td>0</td>                    </tr> 
    /// \endporp_table
    /// 
    /// VALID AT RUNTIME, VALID AT EDITOR TIME\n
    /// \sa eyeLidCount, eyeLayer
    #endregion
    public int                  eyeCount;                                   //<! total number of eyes
    #region Documentation
    /// \property eyeLidCount
    /// \brief
    /// <hr />
    ///     
    /// <summary>The total number of eyelids-sets.</summary>
    /// 
    /// \porp_table
    /// 
    /// <tr bgcolor="#F0F0F0"><td>data type</td>                       <td>int</td>                    </tr>
    /// <tr bgcolor="#e1e1e1"><td>default</td>                         <td>0</td>                    </tr> 
    /// \endporp_table
    /// 
    /// VALID AT RUNTIME, VALID AT EDITOR TIME\n
    /// \sa eyeCount, eyeLidLayer
    #endregion
    public int                  eyeLidCount;                                //<! total number of eyelid sets
    public Vector3              currentLookPos  = Vector3.zero;             //<! global last look position

    #region Documentation
    /// \property lookTarget
    /// \brief
    /// <hr />
    ///     
    /// <summary>The GameObject sent to every instance of this component to query for a character's focus.</summary>
    /// 
    /// This GameObject is directed to every RandomEyes2D component in the scene to allow broadcasting of this target
    /// GameObject to all agents in the scene.
    /// 
    /// \porp_table
    /// 
    /// <tr bgcolor="#F0F0F0"><td>data type</td>                 <td>GameObject</td>             </tr>
    /// <tr bgcolor="#e1e1e1"><td>default</td>                   <td>null</td>                   </tr>
    /// \endporp_table
    /// 
    /// VALID AT EDITOR TIME\n
    /// \sa lookTargetTracking
    #endregion
    public GameObject           lookTarget      = null;                     //<! singleton, broadcast global target
    #region Documentation
    /// \property lookTargetTracking
    /// \brief
    /// <hr />
    ///     
    /// <summary>The global target GameObject.</summary>
    /// 
    /// \porp_table
    /// 
    /// <tr bgcolor="#F0F0F0"><td>data type</td>                 <td>GameObject</td>              </tr>
    /// <tr bgcolor="#e1e1e1"><td>default</td>                 <td>null</td>                   </tr>
    /// \endporp_table
    /// 
    /// VALID AT EDITOR TIME\n
    /// \details
    /// When an eye behavior is defined as a target tracking eye behavior, this is how you designate which GameObject
    /// should be tracked. Our \b SALSA \b prefabs ship with a convenience method for this approach. When \b SALSA is
    /// utilized, the prefabs will pickup the Transform::position of the defined \b TrackTarget GameObject. If \b SALSA
    /// is not utilized, \b TrackTarget can be assigned dynamically in your game's script to direct the character to
    /// focus on any GameObject.
    /// \sa lookTarget
    #endregion
    public GameObject           lookTargetTracking = null;                  //<! the game object to track with eyes
    #region Documentation
    /// \property targetAffinity
    /// \brief
    /// <hr />
    ///     
    /// <summary>Recurring checks for which target GameObject a character has affinity to.</summary>
    /// 
    /// \porp_table
    /// 
    /// <tr bgcolor="#F0F0F0"><td>data type</td>                       <td>bool</td>                   </tr>
    /// <tr bgcolor="#e1e1e1"><td>default</td>                         <td>false</td>                  </tr>
    /// \endporp_table
    /// 
    /// VALID AT EDITOR TIME\n
    /// \sa targetAffinityPercentage, targetAffinityTimer
    #endregion
    public bool                 targetAffinity  = false;                    //<! check for target affinity
    #region Documentation
    /// \property targetAffinityPercentage
    /// \brief
    /// <hr />
    ///     
    /// <summary>Affinity percentage to track the target GameObject.</summary>
    /// 
    /// \porp_table
    /// 
    /// <tr bgcolor="#F0F0F0"><td>data type</td>                       <td>float</td>                  </tr>
    /// <tr bgcolor="#e1e1e1"><td>default</td>                         <td>0.7</td>                  </tr>
    /// <tr bgcolor="#F0F0F0"><td>min</td>                             <td>0.0</td>                    </tr>
    /// <tr bgcolor="#e1e1e1"><td>max</td>                             <td>1.0</td>                    </tr>
    /// \endporp_table
    /// 
    /// VALID AT RUNTIME, VALID AT EDITOR TIME \n
    /// \sa targetAffinity, targetAffinityTimer, SetAffinityPercentage\n
    #endregion
    [Range(0f, 1f)]
    public float                targetAffinityPercentage        = 0.7f;     //<! percentage a character has affinity for the target

    #region Documentation
    /// \property randomEyes
    /// \brief
    /// <hr />
    ///     
    /// <summary>Check to enable/disable random, multiple directional eye movements.</summary>
    /// 
    /// \porp_table
    /// 
    /// <tr bgcolor="#F0F0F0"><td>data type</td>                       <td>bool</td>                   </tr>
    /// <tr bgcolor="#e1e1e1"><td>default</td>                         <td>true</td>                  </tr>
    /// \endporp_table
    /// 
    /// VALID AT EDITOR TIME\n
    /// \sa maxRandomInterval, lookRandPosition
    #endregion
    public bool                 randomEyes      = true;                     //<! check for random eye roaming
    #region Documentation
    /// \property maxRandomInterval
    /// \brief
    /// <hr />
    ///     
    /// <summary>Max time before the eyes pick a new random look position.</summary>
    /// 
    /// \porp_table
    /// 
    /// <tr bgcolor="#F0F0F0"><td>data type</td>                       <td>float</td>                   </tr>
    /// <tr bgcolor="#e1e1e1"><td>default</td>                         <td>3</td>                  </tr>
    /// \endporp_table
    /// 
    /// VALID AT EDITOR TIME\n
    /// \sa randomEyes, lookRandPosition
    #endregion
    public float                maxRandomInterval = 3f;                     //<! max time before a new random look position

    #region Documentation
    /// \property lookRandPosition
    /// \brief
    /// <hr />
    ///     
    /// <summary>The target for the eyes to roam towards.</summary>
    /// 
    /// \porp_table
    /// 
    /// <tr bgcolor="#F0F0F0"><td>data type</td>                       <td>Vector3</td>                   </tr>
    /// <tr bgcolor="#e1e1e1"><td>default</td>                         <td>(0, 0, 0)</td>                  </tr>
    /// \endporp_table
    /// 
    /// \details
    /// This setting manages the randomly roaming eyes. The eyes will look toward this position until the specified
    /// \b maxRandomInterval time has elapsed and a new one is picked. If random eyes are not enabled, the eyes will
    /// remain at the center, or resting position of the eye. This setting is overridden by target tracking.
    /// \sa randomEyes, maxRandomInterval
    #endregion
    public Vector3              lookRandPosition = new Vector3(0f,0f,0f);   //<! the current random direction to look

    #region Documentation
    /// \property rangeOfMotion
    /// \brief
    /// <hr />
    ///     
    /// <summary>How far the eyes will roam for the random eye roaming behavior.</summary>
    /// 
    /// The distance threshold is specified in Unity world units and is measured from the resting position of the eye.
    /// 
    /// \porp_table
    /// 
    /// <tr bgcolor="#F0F0F0"><td>data type</td>                 <td>float</td>                   </tr>
    /// <tr bgcolor="#e1e1e1"><td>default</td>                   <td>0.25</td>                  </tr>
    /// <tr bgcolor="#F0F0F0"><td>min</td>                       <td>0</td>                    </tr>
    /// <tr bgcolor="#e1e1e1"><td>max</td>                       <td>50</td>                    </tr>
    /// \endporp_table
    /// 
    /// VALID AT EDITOR TIME, VALID AT RUNTIME\n
    /// \sa targetAffinityPercentage, targetAffinityTimer
    #endregion
    [Range(0f, 50f)]
    public float                rangeOfMotion   = 0.25f;                    //<! maximum critical distance, starting point for 2d eyes

    #region Documentation
    /// \property moveProportional
    /// \brief
    /// <hr />
    ///     
    /// <summary>Check to proportionally scale the movement distance based on the scale of the
    /// individual eyeballs.</summary>
    /// 
    /// \porp_table
    /// 
    /// <tr bgcolor="#F0F0F0"><td>data type</td>                       <td>bool</td>                   </tr>
    /// <tr bgcolor="#e1e1e1"><td>default</td>                         <td>true</td>                  </tr>
    /// \endporp_table
    /// 
    /// VALID AT EDITOR TIME\n
    /// \sa rangeOfMotion, ProportionalMovement()
    #endregion
    public bool                 moveProportional = true;                    //<! resize the travel distance based on eye size, proportionally
    #region Documentation
    /// \property blendSpeed
    /// \brief
    /// <hr />
    ///     
    /// <summary>The speed at which the eye moves toward a target eye position.</summary>
    /// 
    /// \porp_table
    /// 
    /// <tr bgcolor="#F0F0F0"><td>data type</td>                 <td>float</td>                   </tr>
    /// <tr bgcolor="#e1e1e1"><td>default</td>                   <td>7</td>                     </tr>
    /// <tr bgcolor="#F0F0F0"><td>min</td>                       <td>0</td>                    </tr>
    /// <tr bgcolor="#e1e1e1"><td>max</td>                       <td>100</td>                   </tr>
    /// \endporp_table
    /// 
    /// VALID AT EDITOR TIME, VALID AT RUNTIME \n
    #endregion
    [Range(0f, 100f)]
    public float                blendSpeed = 7f;                           //<! the travel speed of the eyes (faster in closer proximity then farther away)    

    #region Documentation
    /// \property randomBlink
    /// \brief
    /// <hr />
    ///     
    /// <summary>The random blink check.</summary>
    /// 
    /// Defaults to \b true meaning random blinks will be on by default. Disable for no random blinks.
    /// 
    /// \porp_table
    /// 
    /// <tr bgcolor="#F0F0F0"><td>data type</td>                       <td>bool</td>                   </tr>
    /// <tr bgcolor="#e1e1e1"><td>default</td>                         <td>true</td>                  </tr>
    /// \endporp_table
    /// 
    /// VALID AT EDITOR TIME\n
    /// \sa maxBlinkInterval, blinkDuration
    #endregion
    public bool                 randomBlink     = true;                     //<! check for random blinks

    #region Documentation
    /// \property maxBlinkInterval
    /// \brief
    /// <hr />
    ///     
    /// <summary>The max interval between random eye blinks.</summary>
    /// 
    /// \porp_table
    /// 
    /// <tr bgcolor="#F0F0F0"><td>data type</td>                        <td>float</td>                 </tr>
    /// <tr bgcolor="#e1e1e1"><td>default</td>                          <td>5</td>                   </tr>
    /// \endporp_table
    /// VALID AT EDITOR TIME\n
    /// \sa randomBlink, blinkDuration
    #endregion
    public float                maxBlinkInterval = 5f;                     //<! max time before random eye blinks

    #region Documentation
    /// \property blinkDuration
    /// \brief
    /// <hr />
    ///     
    /// <summary>The duration of any blink or emulation of a blink (via SendMessage()).</summary>
    /// 
    /// Defaults to .05 seconds, or 50 milliseconds.
    /// 
    /// \porp_table
    /// 
    /// <tr bgcolor="#F0F0F0"><td>data type</td>                       <td>float</td>                 </tr>
    /// <tr bgcolor="#e1e1e1"><td>default</td>                         <td>.05</td>                   </tr>
    /// \endporp_table
    /// 
    /// VALID AT RUNTIME, VALID AT EDITOR TIME \n
    /// \sa randomBlink, maxBlinkInterval
    #endregion
    public float                blinkDuration = .05f;                      //<!  duration of random blinks and/or sent blinks (SendMessage)

    #region Documentation
    /// \property expandEyes
    /// \brief
    /// <hr />
    ///     
    /// <summary>Auto-expand the random \c Eyes array reference one Element at a time.</summary>
    ///
    /// <b>True</b>: While you are editing the Inspector and you drag a texture to the final \c Element in the \c Eyes array
    /// (Inspector Slot), the array will automatically be expanded by another \c Element for you. Keep expanding the array using
    /// this automatic method until you have added the number of eyes that your character has.
    ///     
    /// <b>False</b>: You must manually expand the \c Eyes array and manually drag your \b eye textures into each Inspector
    /// \c Element slice.
    /// 
    /// \porp_table
    /// 
    /// <tr bgcolor="#F0F0F0"><td>data type</td>                       <td>bool</td>                    </tr>
    /// <tr bgcolor="#e1e1e1"><td>default</td>                         <td>true</td>                 </tr>
    /// \endporp_table
    /// VALID AT EDITOR TIME\n
    /// \sa eyes, expandEyelids
    #endregion
    public bool                 expandEyes      = true;                    //<! inspector check, auto-expands Eyes if true

    #region Documentation
    /// \property expandEyelids
    /// \brief
    /// <hr />
    ///     
    /// <summary>Auto-expand the random \c EyeLids array reference one Element at a time.</summary>
    /// 
    /// <b>True</b>: While you are editing the Inspector and you drag a texture to the final \c Element in the \c EyeLids
    /// array (Inspector Slot), the array will automatically be expanded by another \c Element for you. Keep expanding the
    /// array using this automatic method until you have added the number of eyes that your character has.
    ///     
    /// <b>False</b>: You must manually expand the \c EyeLids array and manually drag your \b eyelid textures into each
    /// Inspector \c Element slice.
    /// 
    /// \porp_table
    /// 
    /// <tr bgcolor="#F0F0F0"><td>data type</td>                       <td>bool</td>                    </tr>
    /// <tr bgcolor="#e1e1e1"><td>default</td>                         <td>true</td>                 </tr>
    /// \endporp_table
    /// VALID AT EDITOR TIME\n
    /// \sa eyeLids, expandEyes
    #endregion
    public bool                 expandEyelids   = true;                     //<! inspector check, auto-expands EyeLids if true
    #region Documentation
    /// \property showBroadcast
    /// \brief
    /// <hr />
    ///     
    /// <summary>RandomEyes settings and status logging.</summary>
    ///
    /// \porp_table
    /// 
    /// <tr bgcolor="#F0F0F0"><td>data type</td>                       <td>bool</td>                    </tr>
    /// <tr bgcolor="#e1e1e1"><td>default</td>                         <td>true</td>                 </tr>
    /// \endporp_table
    /// VALID AT EDITOR TIME\n
    /// \sa eyes, expandEyelids
    #endregion
    public bool                 showBroadcast = true;                      //<! check to enable RandomEyes setting and status logging
#endregion
// PRIVATE MEMBERS -------------------
#region PrivateMembers
    Vector2                     targetAffinityTimerRange    = new Vector2(1f, 5f);    //<! range for target affinity switching
    Vector3[]                   trackDirection;                             //<! dynamic direction of the eye gizmos (used with distance constraints)
    GameObject[]                randomEyes2DGizmos;                         //<! game objects to track the eyes and serve as eye position guideposts
    float                       targetAffinityTimer;                        //<! the timer used to reset the affinity check counter
    bool                        hasAffinity;                                //<! true if a character has affinity for the target game object

    float                       randomTimer;                                //<! random eye behavior timer initializer
    float                       blinkTimer;                                 //<! the blink timer
    int                         largestEyeIndex = 0;                        //<! the index of the eye with the largest dimensions
    SpriteRenderer              largestEye;                                 //<! the eyes with the largest dimensions
#endregion


// UNITY METHODS & MEMBERS -------------------
#region Functions

    #region Documentation
    /// This is a Unity system function.\n
    /// Sent to reset a UnityEditor script to its default values.
    /// \note This is an Editor-only callback.
    #endregion
    void Reset()
    {
        if (!character)
        {
            // Reuses or adds a SpriteRenderer on this object so the character layer can be set
            // right away.
            character = FindSpriteRenderer();
        }
        // Applies the default characterLayer to the renderer just found.
        SetOrderInLayer(SpriteRend.Character, characterLayer);
    }


    #region Documentation
    /// This is a Unity system function.\n
    /// Sent after all Awake and OnEnable functions are called on all objects in a level.\n
    /// \li Random affinity timer start and affinity check.
    /// \li Local eye trackDirection sizecheck and initialization.
    /// \li Eye gizmo position creation and initialization.
    /// \li Eyelid intialization.
    /// \li Largest eye calculation.
    /// \li Target tracking check.
    /// \li Random blink and eye roaming timer initialization.
    ///
    /// \note Similar to \c Awake(), but guaranteed to be call after all \c Awake() calls have been made.
    /// \sa Awake()
    #endregion
    void Start()
    {
        // The last instance to start wins, so with several characters this holds only one of them.
        instance = this;    // establish singleton reference
     
        ////////////////////////////////////////////////////////////////////
        // AFFINITY
        // start the target affinity check
        targetAffinityTimer = UnityEngine.Random.Range(targetAffinityTimerRange.x, targetAffinityTimerRange.y);
        // The affinity loop starts before the eye arrays are set up, but its first check waits at
        // least 1 s.
        StartCoroutine(TargetAffinityUpdate(targetAffinityTimer));


        ////////////////////////////////////////////////////////////////////
        // EYE GIZMOS
        // local eye trackDirection sizecheck and initialization
        trackDirection = new Vector3[eyes.Length];
        for(int i = 0; i < eyes.Length; i++)
        {
            if(eyes[i] != null)
                trackDirection[i] = eyes[i].transform.position;
        }

        // eye gimzo position initialization
        if(randomEyes2DGizmos == null)
        {
            // Gizmos are created once, one per eye slot, even for null eyes, so the indices always
            // line up with eyes.
            randomEyes2DGizmos = new GameObject[eyes.Length];
            for(int i = 0; i < eyes.Length; i++)
            {
                // Each gizmo marks its eye's rest position, and every eye offset is measured from
                // it.
                GameObject temp = new GameObject("RandomEyes2D_Eye_Position_" + i);
                temp.AddComponent<RandomEyes2DGizmo>();
                // A gizmo for a null eye stays at the world origin.
                if(eyes[i] != null)
                    temp.transform.position = eyes[i].transform.position;
                // Parenting makes rest points follow the character when it moves.
                temp.transform.parent = this.transform;
                randomEyes2DGizmos[i] = temp;
            }
        }


        ////////////////////////////////////////////////////////////////////
        // EYE LIDS
        // eyelid intialization
        for(int i = 0; i < eyeLids.Length; i++)
        {
            // Eyelids start hidden, so the eyes show until a blink turns them on.
            if(eyeLids[i] != null)
                eyeLids[i].enabled = false;
        }


        ////////////////////////////////////////////////////////////////////
        // LARGEST EYE
        if(eyes != null)
        {
            // check if a side eye was assigned as the main eye (if not, set main 
            // eye to the first eye in the array)
            if(largestEye == null)
            {
                // The first non-null eye is the starting guess; the loop below only swaps in an
                // eye with a larger whole-scale magnitude.
                if(eyes.Length > 0)
                {
                    if(eyes[0] != null)
                        largestEye = eyes[0];
                }
            }
            
            for(int i = 0; i < eyes.Length; i++)
            {
                if(largestEye != null)
                {
                    if(eyes[i] != null)
                    {
                        Vector3 currentEyeScale = eyes[i].transform.localScale;
                        // Strictly larger, so on a tie the earlier eye is kept.
                        if(currentEyeScale.magnitude > largestEye.transform.localScale.magnitude)
                        {
                            largestEye = eyes[i];
                            largestEyeIndex = i;
                        }
                    }
                }
            }
        }


        ////////////////////////////////////////////////////////////////////
        // TARGET TRACKING
        // target check
        if( !lookTarget &&
            lookTarget != lookTargetTracking)
        {
            // Same target sync as in LateUpdate, done once here so tracking is right before the
            // first frame.
            lookTargetTracking = null;
        }
        if( lookTarget &&
            lookTarget != lookTargetTracking)
        {
            lookTargetTracking = lookTarget;
        }


        ////////////////////////////////////////////////////////////////////
        // START RANDOM BEHAVIORS
        blinkTimer = Time.time + UnityEngine.Random.Range(0.25f, this.maxBlinkInterval);
        randomTimer = Time.time + UnityEngine.Random.Range(0.25f, maxRandomInterval);
    }


    #region Documentation
    /// This is a Unity system function.\n
    /// This function is called when the object becomes enabled and active.\n
    /// \li Random affinity timer start and affinity check.
    /// \li Reinitialize random blink and eye roaming behavior times.
    ///
    /// \sa Reset()
    #endregion
    void OnEnable()
    {
        // AFFINITY
        // start the target affinity check
        targetAffinityTimer = UnityEngine.Random.Range(targetAffinityTimerRange.x, targetAffinityTimerRange.y);
        StartCoroutine(TargetAffinityUpdate(targetAffinityTimer));

        // Re-initializer
        blinkTimer = Time.time + UnityEngine.Random.Range(0.25f, maxBlinkInterval);
        // Restarting timers from now keeps a re-enabled character from blinking or roaming at once
        // on stale times.
        randomTimer = Time.time + UnityEngine.Random.Range(0.25f, maxRandomInterval);
    }

    #region Documentation
    /// This is a Unity system function.\n
    /// LateUpdate is called every frame, if the Behaviour is enabled.\n
    /// It is called after all Update functions have been called. \n
    /// 
    /// LateUpdate is the last function to be called every frame.\n
    /// \note When using this component, you should set the Unity engine Script Execution Order to be the 
    /// \b last update routine before rendering.
    /// Navigate from the Unity Editor menus: Edit > Project Settings > Script Execution Order.\n
    ///
    /// Internal methods and actions.\n
    /// \li local and broadcast target check.
    /// \li random eye blink timing.
    /// \li eye roaming/wandering behavior.
    ///
    /// \sa Reset(), Start(), OnEnable(), LookTracking()
    #endregion
    void LateUpdate()
    {
        // SINGLETON - GLOBAL TARGET RELEASE
        if( !lookTarget &&
            lookTarget != lookTargetTracking)
        {
            lookTargetTracking = null;
        }
        // Only with affinity off is the target copied straight into tracking; with affinity on,
        // the coroutine decides through SetLookTargetTracking.
        if( lookTarget &&
            lookTarget != lookTargetTracking &&
            targetAffinity == false)
        {
            lookTargetTracking = lookTarget;
        }

        // The next blink is scheduled before this one starts. Each blink lasts only blinkDuration,
        // so blinks do not overlap unless that is longer than 0.25 s.
        if(randomBlink && Time.time > this.blinkTimer)
        {
            this.blinkTimer = Time.time + UnityEngine.Random.Range(0.25f, maxBlinkInterval);
            Blink(blinkDuration);
        }

        // track the look target when affinity checks are off, or when the last affinity check succeeded
        if( lookTargetTracking &&
            targetAffinity == false ||
            lookTargetTracking &&
            targetAffinity == true &&
            hasAffinity == true)
        {
            // Moves toward lookTarget's position, not lookTargetTracking's, so tracking follows
            // whatever lookTarget is at this moment.
            LookTracking(lookTarget.transform.position);
            // Tracking overrides both random roaming and the centered rest pose for this frame.
            return;
        }
        
        if(randomEyes == false)
            LookTracking(new Vector3(0f,0f,100f));
        
        if(randomEyes == true)
        {
            // pick a new random look position every random interval
            if(Time.time > this.randomTimer)
            {
                // Next pick comes 0.25 s to maxRandomInterval from now, so a new position is never
                // picked every frame.
                this.randomTimer = Time.time + UnityEngine.Random.Range(0.25f, maxRandomInterval);
                // This value is overwritten on the next line straight away.
                this.lookRandPosition = new Vector3(0f,0f,0f);
                // Random.Range with int arguments excludes the upper bound, so x and y fall in
                // -100..99. These points lie far beyond rangeOfMotion, so in practice the clamp
                // sets only the direction.
                this.lookRandPosition = new Vector3(UnityEngine.Random.Range(-100, 100),
                                                    UnityEngine.Random.Range(-100, 100),
                                                    0f);
            }
            
            LookTracking(lookRandPosition);
        }
    }
    
    #region Documentation
    /// Control the target tracking behaviors of the eyes.
    /// \param lookDir eye look target.
    ///
    /// \sa LateUpdate(), ProportionalMovement(), SalsaUtility.Lerp2DEyeTracking()
    #endregion
    void LookTracking(Vector3 lookDir)
    {
        for(int i = 0; i < eyes.Length; i++)
        {
            if(eyes[i] == null)
                continue;
            if(i != largestEyeIndex && moveProportional && largestEye != null)
            {
                // The largest eye is the reference size; an eye takes the scaled range only when
                // strictly smaller, so equal-sized eyes fall through to the full rangeOfMotion
                // below.
                Vector3 currentEyeScale = eyes[largestEyeIndex].transform.localScale;
                if(currentEyeScale.magnitude > eyes[i].transform.localScale.magnitude)
                {
                    trackDirection[i] = lookDir - randomEyes2DGizmos[i].transform.position;
                    // Range is scaled by the x scale only, while the smaller-eye test above uses
                    // whole-scale magnitude. Example: eye x 0.5, largest x 1.0, rangeOfMotion 0.25
                    // gives a limit of 0.125.
                    trackDirection[i] = Vector3.ClampMagnitude(trackDirection[i],
                                                                    ProportionalMovement(eyes[i].transform.localScale.x,
                                                                                        largestEye.transform.localScale.x,
                                                                                        rangeOfMotion));
                    eyes[i].transform.position = SalsaUtility.Lerp2DEyeTracking(eyes[i].transform.position,
                                                                        randomEyes2DGizmos[i].transform.position + trackDirection[i],
                                                                        blendSpeed);                
                    // Skips the full-range pass below so each eye is moved only once per frame.
                    continue;
                }
            }
             
            // The offset is measured from the gizmo, not the eye, so the eye keeps a fixed rest
            // point while its own position drifts toward the target.
            trackDirection[i] = lookDir - randomEyes2DGizmos[i].transform.position;
            // Caps the offset at rangeOfMotion world units from the rest point, whatever the
            // distance to the look position.
            trackDirection[i] = Vector3.ClampMagnitude(trackDirection[i], rangeOfMotion);         
            eyes[i].transform.position = SalsaUtility.Lerp2DEyeTracking(eyes[i].transform.position,
                                                                        randomEyes2DGizmos[i].transform.position + trackDirection[i],
                                                                        blendSpeed);
        }
    }
    
    #region Documentation
    /// Provide a proportinately scaled distance threshold based on eye scale(s) and an overall rangeOfMotion setting.
    /// \param currentEyeScale the current scale of the eye being tracked.
    /// \param largestEyeScale the current scale of the largest eye being tracked.
    /// \param amount the range of motion amount.
    /// \return The proportionately scaled distance threshold for any eye being resized.
    ///
    /// This method can be broken out as follows:\n
    ///     <code>float percent = (currentEyeScale / largestEyeScale) * 100f;</code>\n
    ///     <code>percent = percent / 100;</code>\n
    ///     <code>return amount * percent;</code>
    ///
    /// \sa LateUpdate(), LookTracking()
    #endregion
    float ProportionalMovement(float currentEyeScale, float largestEyeScale, float amount)
    {
        // The *100 and /100 cancel out, leaving (current / largest) * amount. A largest scale of
        // zero gives a division by zero here.
        return (currentEyeScale / largestEyeScale) * 100f / 100f * amount;
    }    
    
    #region Documentation
    /// Coroutine to provides a random target affinity check
    /// \param updateDelay
    /// \return IEnumerator
    /// 
    /// Based on an internal timer, this coroutine will run and check for target affinity. If a character has affinity
    /// for a target, target tracking will be engaged and the behavior will continue to run until a new target
    /// affinity check is executed.
    /// 
    /// \note
    /// The frequency between runtime target affinity checks is random and can range anywhere from 1 to 5 seconds.
    /// \sa Start(), OnEnable(), SetLookTargetTracking()
    #endregion
    IEnumerator TargetAffinityUpdate(float updateDelay)
    {
        // Runs for as long as this behaviour runs coroutines. Start and OnEnable each start one,
        // so the first enable can leave two loops rolling.
        while (true)
        {
            // no affinity while affinity checks are disabled
            if (targetAffinity == false)
            {
                // Clearing this stops a past success from keeping tracking on after affinity is
                // switched off.
                hasAffinity = false;
            }

            if(targetAffinity &&
                lookTarget)
            {
                // Random.value is in [0,1], so a percentage of 1 always gives affinity and 0
                // almost never does.
                if(UnityEngine.Random.value <= targetAffinityPercentage)
                {
                    hasAffinity = true;
                    // The roll result is copied into tracking, which LateUpdate then follows until
                    // the next check.
                    SetLookTargetTracking(lookTarget);  
                }
                else
                {
                    hasAffinity = false;
                    SetLookTargetTracking(null);
                }
            }

            // The first wait uses the delay drawn by the caller; later waits use a fresh 1-5 s
            // draw.
            yield return new WaitForSeconds(targetAffinityTimer);
            targetAffinityTimer = UnityEngine.Random.Range(targetAffinityTimerRange.x, targetAffinityTimerRange.y);
        }
    }

    #region Documentation
    /// Return a reference to the available SpriteRenderer.\n
    /// \returns SpriteRenderer object.
    /// 
    /// Returns an existing reference if one exists. If a reference does not exist, it adds one to the RandomEyes2D
    /// script instance and returns a unique reference.
    /// 
    /// Unity Editor automatically invokes this method by calling it under the \c Reset() callback and assigns the
    /// \b character setting. You only need to invoke this method on your own if you are using the Unity Editor API
    /// to dynamically create new game objects with this script attached.
    /// \sa Reset()
    #endregion
    public SpriteRenderer FindSpriteRenderer()
    {
        // Prefers the assigned character, then an existing component, and adds one only as a last
        // resort, so it never returns null.
        SpriteRenderer sr = character;
        if (!sr)
        {
            sr = GetComponent<SpriteRenderer>();
            if (!sr)
            {
                sr = gameObject.AddComponent<SpriteRenderer>();
            }
        }
        
        return sr;
    }


    #region Documentation
    /// Blink both eyes with a duration based on a passed in floating point value.\n
    /// \param duration of the blink.
    ///
    /// <code>
    ///     Blink(.05f);
    ///</code>
    ///
    /// \note
    /// You can access this method in your own external JavaScripts for custom applications. If you would like to access
    /// (test) the blink behavior directly or integrate the blink behavior with your game using \c SendMessage, use the
    /// following \b RandomEyes2D reference.
///
///     GameObject RandomEyes2D;
///     RandomEyes2D = GameObject.Find("RandomEyes2D");  
///     RandomEyes2D.SendMessage("Blink", 0.05f, SendMessageOptions.DontRequireReceiver);
///
    /// \sa BlinkEyes()
    #endregion
    public void Blink(float duration)
    {
        StartCoroutine( BlinkEyes(duration) );
    }


    #region Documentation
    /// Coroutine to provide duration blinks
    /// \param duration of the blink.
    /// 
    /// Based on the incoming duration, this coroutine will activate and deactivate the eyelids for that duration.
    /// \sa Blink()
    #endregion
    IEnumerator BlinkEyes(float duration)
    {
        // Blinking just shows the eyelid sprites over the eyes; the eyes themselves are never
        // hidden.
        for(int i=0; i < eyeLids.Length; i++)
        {
            if(eyeLids[i] != null)
                eyeLids[i].enabled = true;
        }

        // Overlapping blinks each hide the lids when done, so the first to finish ends the blink
        // for all.
        yield return new WaitForSeconds(duration);

        for(int i=0; i < eyeLids.Length; i++)
        {
            if(eyeLids[i] != null)
                eyeLids[i].enabled = false;
        }
    }


    #region Documentation
    /// Set the \b rangeOfMotion property.\n
    /// \param range Set the overall range of motion for all eyeballs of the character.
    ///
    /// <code>
    /// EyeControl.SendMessage("SetRangeOfMotion", 0.075f, SendMessageOptions.DontRequireReceiver);
    ///</code>
    ///
    /// \note
    /// You can access this method in your own external JavaScripts for custom applications. If you would like to access
    /// (test) the rangeOfMotion behavior directly or integrate the blink behavior with your game using \c SendMessage, use the
    /// following \b RandomEyes2D reference.
///
///     GameObject RandomEyes2D;
///     RandomEyes2D = GameObject.Find("LipSync"); 
///     RandomEyes2D.SendMessage("SetRangeOfMotion", 0.075f, SendMessageOptions.DontRequireReceiver);
///
    /// The value you set is passed through \c SalsaUtility.ClampValue() against a maximum of 50 world units.
    /// \sa targetAffinityTimer, targetAffinityPercentage, rangeOfMotion
    #endregion
    public void SetRangeOfMotion(float range)
    {
        // The upper limit of 50 matches the Range on rangeOfMotion.
        rangeOfMotion = SalsaUtility.ClampValue(range, 50f);
    }


    #region Documentation
    /// Set the \b blendSpeed property.\n
    /// \param range Set the averall speed of eyeball movements.
    ///
    /// <code>
    /// EyeControl.SendMessage("SetBlendSpeed", 20f, SendMessageOptions.DontRequireReceiver);
    ///</code>
    ///
    /// \note
    /// You can access this method in your own external JavaScripts for custom applications. If you would like to access
    /// (test) the blendSpeed behavior directly or integrate the blink behavior with your game using \c SendMessage, use the
    /// following \b RandomEyes2D reference.
///
///     GameObject RandomEyes2D;
///     RandomEyes2D = GameObject.Find("LipSync"); 
///     RandomEyes2D.SendMessage("SetBlendSpeed", 20f, SendMessageOptions.DontRequireReceiver);
///
    /// The value you set is passed through \c SalsaUtility.ClampValue() against a maximum of 100.
    /// \sa blendSpeed
    #endregion
    public void SetBlendSpeed(float speed)
    {
        // The upper limit of 100 matches the Range on blendSpeed.
        blendSpeed = SalsaUtility.ClampValue(speed, 100f);
    }


    /// <summary>
    /// Sets sortingOrder for one group and also stores the value in that group's layer field.
    /// </summary>
    public void SetOrderInLayer(SpriteRend item, int order)
    {
        SpriteRenderer sr;

        switch(item)
        {
            case SpriteRend.Character:
                // Stored even with no renderer, so the value is kept for later.
                characterLayer = order;
                if (character)
                {
                    character.sortingOrder = order;
                }
                break;

            case SpriteRend.Eyes:
                if (eyes.Length > 0)
                {
                    for (int i = 0; i < eyes.Length; i++)
                    {
                        // Stored only when there is at least one eye; an empty array leaves
                        // eyeLayer unchanged.
                        eyeLayer = order;
                        if (eyes[i] != null)
                        {
                            sr = eyes[i].GetComponent<SpriteRenderer>();
                            if (sr)
                            {
                                sr.sortingOrder = order;
                            }
                        }

                    }
                }
                break;

            case SpriteRend.EyeLids:
                for (int i = 0; i < eyeLids.Length; i++)
                {
                    // Stored only inside the loop, so an empty eyeLids array leaves eyeLidLayer
                    // unchanged.
                    eyeLidLayer = order;
                    if (eyeLids[i] != null)
                    {
                        sr = eyeLids[i].GetComponent<SpriteRenderer>();
                        if (sr)
                        {
                            sr.sortingOrder = order;
                        }
                    }
                }
                break;

            default:
                break;
        }
    }




    #region Documentation
    /// Note: Meant for internal use. Updates each RandomEyes2D component with the current target for tracking.
    /// \param obj the GameObject to be used as the tracking target for all characters in the scene
    /// 
    /// You shouldn't need to invoke this method as it is internal and invoked automatically.\n
    /// <code>
    ///         // broadcast some target to all characters
    ///         GameObject[] characterEyes = GameObject.FindGameObjectsWithTag("characterEyes");
    ///         foreach(GameObject agent in characterEyes)
    ///         {
    ///             agent.SendMessage("SetLookTargetTracking", 
    ///                                 lookTarget, 
    ///                                 SendMessageOptions.DontRequireReceiver);
    ///         }
    /// </code>
    #endregion
    void SetLookTargetTracking(GameObject obj)
    {
        // A null argument clears tracking; the check against the current value only skips a
        // needless write.
        if( !obj &&
            obj != lookTargetTracking)
        {
            lookTargetTracking = null;
        }
        // A new target is accepted only while a shared lookTarget exists.
        if( obj &&
            obj != lookTargetTracking &&
            lookTarget)
        {
            lookTargetTracking = obj;
        }
        
        // disable lookTargetTracking if lookTarget is disabled
        if(!lookTarget && lookTargetTracking)
        {
            // Tracking never outlives the shared lookTarget, whatever was passed in.
            lookTargetTracking = null;
        }
    }

    #region Documentation
    /// Set the \b lookTarget dynamically at runtime for global focus of any CharacterEyesController_2D characters in the scene.
    /// \param GameObject the target for all characters using lookTarget to focus
    /// 
    /// You can dynamically set the target that you would like any views, or characters, to focus on. This method broadcasts
    /// the specified target GameObject to all RandomEyes3D components. Eyes are only focused on the target(s) if the the
    /// \b targetAffinity property is enabled and the \b targetAffinityPercentage is within range of the randomized value.
    /// \note
    /// You can access this method in your own external JavaScripts for custom applications. If you would like to
    /// dynamically update and/or direct the focal point of all of your characters within the same scene using SendMessage,
    /// use the following \b RandomEyes3D reference.
/// 
///         GameObject[] characterEyes = GameObject.FindGameObjectsWithTag("characterEyes");
///         foreach(GameObject agent in characterEyes)
///         {
///             agent.SendMessage("SetLookTarget", lookTarget, SendMessageOptions.DontRequireReceiver);
///         }
/// \sa SetLookTargetTracking(), targetAffinity, targetAffinityPercentage
    #endregion
    public void SetLookTarget(GameObject obj)
    {
        // Null clears the target; any other object replaces it only when different.
        if (!obj && lookTarget)
        {
            lookTarget = null;
        }
        
        if (obj && obj != lookTarget)
        {
            lookTarget = obj;
        }
    }


    #region Documentation
    /// Note: Meant for internal use. Updates each RandomEyes3D component with the current affinity status for target
    /// tracking.
    /// \param bool the affinity checkbox status from the RandomEyes3D Inspector within the UnityEditor.\n
    /// The expected input here is the \b targetAffinity checkbox status in the Unity Inspector as reflected in the RandomEyes3D
    /// component. When \b TargetAffinity is enabled, the targetAffinityTimer is engaged and is used to recur a
    /// target-affinity check. Depending on whether or not an external \b TrackTarget game object has been defined and depending on the targetAffinityPercentage setting,
    /// this method will send the target, \b TrackTarget, to all RandomEyes2D components in the scene so that all instances of
    /// RandomEyes2D have the most up-to-date status for \b TrackTarget.
    /// 
    /// Script example: \n
    /// \li \b SalsaLipSync_LookTracking.js, \b SalsaLipSync_MouseLookTracking.js -- Target-tracking behaviors
    /// of the characters.
    /// \sa targetAffinity, targetAffinityTimer
    #endregion
    public void SetTargetAffinity(bool status)
    {
        targetAffinity = status;
    }


    #region Documentation
    /// Note: Meant for internal use. Updates character's target-tracking affinity percentage to focus on a game object.
    /// \param affPercent percentage (value 0.0 to 1.0) value of how much affinity a character has for focusing on
    /// target objects.\n
    /// The value is clamped to the range 0.0 to 1.0.
    /// \sa targetAffinity, targetAffinityPercentage
    #endregion
    public void SetAffinityPercentage(float percent)
    {
        // Clamp01 keeps the chance in the 0-1 range that the roll compares against.
        targetAffinityPercentage = Mathf.Clamp01(percent);        
    }

    

    #region Documentation
    public void SetRandomEyes(bool status)
    {
        randomEyes = status;
        // Setting both timers to now makes the next LateUpdate blink and pick a new look position
        // at once.
        blinkTimer = Time.time;
        randomTimer = Time.time;
    }

    #endregion
    ////////////////////////////////////////////////////
    #region Documentation
    public void SetBlink(bool status)
    {
        randomBlink = status;
    }

    #endregion
    ////////////////////////////////////////////////////
    #region Documentation
    public void SetBlinkDuration(float duration)
    {
        // Not clamped; zero or a negative value shows the lids for about one frame.
        blinkDuration = duration;
    }

#endregion
#endregion
}
}
