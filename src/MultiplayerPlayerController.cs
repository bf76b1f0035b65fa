/*
 * Drives a first-person player on its owning client while the active scene is named "Game". Each
 * frame it locks the cursor, moves the CharacterController from input plus gravity, turns the body
 * and tilts the camera with the mouse, and handles jumps. A jump made within hopTimeWindow of the
 * previous one adds to a hop combo that raises move speed up to maxBunnyHopSpeed. Waiting longer
 * resets the speed to base. Remote copies show only their model, with camera and UI off.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using Mirror;

[RequireComponent(typeof(CharacterController))]
public class MultiplayerPlayerController : NetworkBehaviour
{
    [Header("Camera settings")]
    public GameObject playerCamera;
    public Transform cameraHolder;

    [Header("Movement Settings")]
    public float baseMoveSpeed = 12f;
    public float currentMoveSpeed;
    public float maxBunnyHopSpeed = 28f;
    public float speedIncreasePerHop = 2f;
    public float rotationSpeed = 10f;
    /// <summary>
    /// Camera pitch in degrees, kept within ±90 by HandleRotation.
    /// </summary>
    private float cameraAngle = 2f;

    [Header("Jump Settings")]
    public float jumpForce;
    public float gravity;
    private Vector3 velocity;
    public bool isGrounded;

    [Header("Bunny Hop Timing")]
    public float hopTimeWindow = 0.3f; // Width of time when you can jump to gain speed
    private float timeSinceLastJump = 0f;
    private const int maxHopCombo = 20;
    public int hopCombo = 0;

    [Header("Components")]
    public CharacterController characterController;
    public GameObject UI;
    public GameObject playerModel;

    [Header("Weapon Settings")]
    public NetworkedWeapon networkedWeapon;

    void Start()
    {
        currentMoveSpeed = baseMoveSpeed;

        // Remote players are seen through their model, while the owner looks through its camera
        // with its own model hidden.
        if (!isLocalPlayer)
        {
            UI.SetActive(false);
            playerCamera.SetActive(false);
            playerModel.SetActive(true);
        }
        else
        {
            UI.SetActive(false);

            playerCamera.SetActive(true);
            playerModel.SetActive(false);
        }
    }

    void Update()
    {
        if (!isLocalPlayer) return;

        // Outside the "Game" scene the owner does nothing and hides its UI and model.
        if (SceneManager.GetActiveScene().name != "Game")
        {
            UI.SetActive(false);
            playerModel.SetActive(false);
            return;
        }
        UI.SetActive(true);

        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;

        // Movement sets isGrounded before HandleJump reads it. UpdateBunnyHop runs after
        // HandleJump, so a jump this frame resets the timer to 0 before this frame's deltaTime is
        // added.
        Movement();
        HandleRotation();
        HandleJump();
        UpdateBunnyHop();
    }

    private void Movement()
    {
        isGrounded = characterController.isGrounded;

        if (isGrounded && velocity.y < 0)
        {
            // A small downward push keeps the controller touching the ground, so grounding is
            // still detected next frame.
            velocity.y = -2f;
        }

        float x = Input.GetAxis("Horizontal");
        float z = Input.GetAxis("Vertical");

        Vector3 move = transform.right * x + transform.forward * z;
        // Normalizing stops diagonal input from moving faster than straight input.
        move = move.normalized;

        velocity.y += gravity * Time.deltaTime;
        characterController.Move((move * currentMoveSpeed + velocity) * Time.deltaTime);
    }

    void UpdateBunnyHop()
    {
        timeSinceLastJump += Time.deltaTime;

        // If no jump lands inside the window, combo and speed fall back, so the extra speed lasts
        // only while hops follow each other closely.
        if (timeSinceLastJump > hopTimeWindow && hopCombo > 0)
        {
            hopCombo = 0;
            currentMoveSpeed = baseMoveSpeed;
        }
    }

    void HandleJump()
    {
        if (Input.GetButtonDown("Jump") && isGrounded)
        {
            // This is v = √(2·g·h) with jumpForce as the height, so gravity must be negative;
            // jumpForce 2 and gravity -20 give √80 ≈ 8.94 upward.
            velocity.y = Mathf.Sqrt(jumpForce * -2f * gravity);

            // With base 12, +2 per hop and a cap of 28, a first jump gives combo 1 and speed 14.
            // Quick hops then reach 16, 18 and so on up to combo 8 at 28, and further hops stay at
            // 28.
            if (timeSinceLastJump <= hopTimeWindow)
            {
                hopCombo++;
                currentMoveSpeed = Mathf.Min(baseMoveSpeed + (speedIncreasePerHop * hopCombo), maxBunnyHopSpeed);
            }
            else
            {
                hopCombo = 1;
                currentMoveSpeed = baseMoveSpeed + speedIncreasePerHop;
            }

            timeSinceLastJump = 0f;
        }
    }

    private void HandleRotation()
    {
        float MouseX = Input.GetAxis("Mouse X") * rotationSpeed;
        float MouseY = Input.GetAxis("Mouse Y") * rotationSpeed;

        transform.Rotate(Vector3.up * MouseX);

        cameraAngle -= MouseY;
        // The clamp stops the camera from pitching past straight up or down.
        cameraAngle = Mathf.Clamp(cameraAngle, -90f, 90f);
        cameraHolder.localRotation = Quaternion.Euler(cameraAngle, 0f, 0f);
    }
}
