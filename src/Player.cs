/*
 * Runs a side-scrolling player: each frame it reads the A and D keys, checks for ground and walls
 * with short raycasts, and eases the Rigidbody's horizontal velocity and the model's facing and
 * run animation toward the input. Jumps are allowed on the ground or for fallDelay seconds after
 * leaving it. A left click starts a cast, which turns the model, calls Spell.Cast and waits
 * castTime. While the cast runs, the isCasting flag makes Update skip movement and animation, so
 * the cast coroutine alone drives velocity and the velocity parameter.
 */
using System;
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(BoxCollider))]
public class Player : MonoBehaviour
{
    [Header("Movement")]
    [SerializeField] private float maxSpeed;
    [SerializeField] private float speedLerpK;
    [SerializeField] private float jumpSpeed;
    [SerializeField] private float fallDelay;

    [Header("Casting spells")]
    [SerializeField] private Spell spell;
    [SerializeField] private Transform castPoint;
    [SerializeField] private float castTime;

    [Header("Animations")]
    [SerializeField] private float animationLerpK;

    [Header("Layers")]
    [SerializeField] private LayerMask ground;
    [SerializeField] private LayerMask aim;

    private float playerWidth;

    private Rigidbody rb;

    private int input;
    private int faceDir = 1; // 1 for right, -1 for left

    private bool isCasting;
    private bool isGrounded;
    private bool isNearWall;
    private bool canCast;

    private const float minFallTime = 0.1f;
    private const float minJumpTime = 0.1f;
    private const float minCastDistance = 0.5f;

    private bool jumped;
    private bool fell;
    private float lastJumpTime;
    private float lastFallTime;

    private Animator animator;
    private Transform playerModel;
    private float velocity;
    private int velocityHash;
    private int isGroundedHash;
    private int onCastHash;

    private void Awake()
    {
        // Half the collider width, so the side rays reach just 0.01 past each face.
        playerWidth = GetComponent<BoxCollider>().size.x * 0.5f;

        SetupMovement();
        SetupAnimations();
    }

    private void Update()
    {
        // D alone gives 1, A alone gives -1, and both or neither give 0.
        input = Convert.ToInt32(Input.GetKey(KeyCode.D)) - Convert.ToInt32(Input.GetKey(KeyCode.A));

        // Keeps the last nonzero direction, so an idle player keeps facing the way it last moved.
        faceDir = input != 0 ? input : faceDir;

        // The ray starts 0.01 above the pivot and is 0.02 long, so it only finds ground within
        // 0.01 below the pivot.
        isGrounded =
            Physics.Raycast(transform.position + Vector3.up * 0.01f, Vector3.down, 0.02f, ground);
        
        isNearWall =
            Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.right, playerWidth + 0.01f, ground) |
            Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.left, playerWidth + 0.01f, ground);

        // Casting needs the player to be grounded and not already casting, with no ground-layer
        // hit within playerWidth plus 0.5 ahead. For example, a collider width of 1 gives a
        // half-width of 0.5, so 1.0 of clear space is needed.
        canCast = !isCasting & isGrounded & !Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.right * faceDir, playerWidth + minCastDistance, ground);

        if (Input.GetKeyDown(KeyCode.Mouse0) & canCast)
        {
            OnCast();
        }

        // While casting, CastCoroutine writes velocity and the velocity parameter itself.
        if (!isCasting)
        {
            ControlMovement();
            ControlAnimations();
        }

        if (Input.GetKeyDown(KeyCode.R))
        {
            // Only the position is reset; the Rigidbody velocity is left as it is.
            transform.position = Vector3.zero;
        }
    }

    private void SetupMovement()
    {
        rb = GetComponent<Rigidbody>();
    }

    private void SetupAnimations()
    {
        animator = GetComponentInChildren<Animator>();

        playerModel = animator.transform;

        velocityHash = Animator.StringToHash("velocity");
        isGroundedHash = Animator.StringToHash("isGrounded");
        onCastHash = Animator.StringToHash("onCast");
    }

    private void ControlMovement()
    {
        // Each frame closes a speedLerpK * deltaTime share of the gap to the target speed. For
        // example, speedLerpK 10 at deltaTime 0.02 closes 20% of the gap. Forcing z to 0 keeps
        // motion in the XY plane.
        rb.velocity = new Vector3(
            Mathf.Lerp(rb.velocity.x, input * maxSpeed, speedLerpK * Time.deltaTime),
            rb.velocity.y,
            0);

        // lastFallTime records when the player left the ground. fell is cleared only after the
        // player has been grounded for longer than minFallTime after leaving.
        if (!isGrounded & !fell)
        {
            fell = true;
            lastFallTime = Time.time;
        }
        else if (isGrounded & fell & lastFallTime < Time.time - minFallTime)
        {
            fell = false;
        }

        // The fallDelay window lets a jump start shortly after walking off a ledge. The return
        // skips the reset branch on the jump frame.
        if (Input.GetKeyDown(KeyCode.Space) & ((lastFallTime > Time.time - fallDelay) | isGrounded) & !jumped)
        {
            jumped = true;
            lastJumpTime = Time.time;
            rb.velocity += Vector3.up * jumpSpeed;
            return;
        }
        else if (isGrounded & jumped & lastJumpTime < Time.time - minJumpTime)
        {
            jumped = false;
        }
    }

    private void ControlAnimations()
    {
        playerModel.rotation = Quaternion.Slerp(
            playerModel.rotation,
            Quaternion.Euler(
                0f,
                faceDir * 91,
                0f),
            animationLerpK * Time.deltaTime);

        // Eases toward 1 when there is input and toward 0 with no input or when against a wall, so
        // the run animation stops at walls.
        velocity =
            isNearWall ?
            Mathf.Lerp(velocity, 0, animationLerpK * Time.deltaTime) :
            Mathf.Lerp(velocity, Mathf.Abs(input), animationLerpK * Time.deltaTime);
        animator.SetFloat(velocityHash, velocity);

        animator.SetBool(isGroundedHash, isGrounded);
    }

    private void OnCast()
    {
        StartCoroutine(CastCoroutine());
    }

    private IEnumerator CastCoroutine()
    {
        isCasting = true;

        // The direction is captured because Update keeps changing faceDir during the cast.
        float castFaceDirection = faceDir;

        // The first phase turns the model until it is within 10 degrees of the cast direction,
        // braking horizontal motion and the run animation meanwhile.
        while (Vector3.Angle(playerModel.forward, Vector3.right * castFaceDirection) > 10f)
        {
            playerModel.rotation = Quaternion.Slerp(
                playerModel.rotation,
                Quaternion.Euler(
                    0f,
                    castFaceDirection * 91,
                    0f),
                animationLerpK * Time.deltaTime);

            rb.velocity = new Vector3(
                Mathf.Lerp(rb.velocity.x, 0, speedLerpK * Time.deltaTime),
                rb.velocity.y,
                0);

            velocity = Mathf.Lerp(velocity, 0, animationLerpK * Time.deltaTime);
            animator.SetFloat(velocityHash, velocity);

            yield return null;
        }

        // The spell is spawned at castPoint and parented to it.
        Spell.Cast(spell, castPoint.position, Vector3.right * castFaceDirection, castPoint);

        animator.SetTrigger(onCastHash);

        float elapsedCastTime = 0f;

        // The second phase lasts castTime seconds of summed deltaTime.
        while (elapsedCastTime < castTime)
        {
            rb.velocity = new Vector3(
                Mathf.Lerp(rb.velocity.x, 0, speedLerpK * Time.deltaTime),
                rb.velocity.y,
                0);

            velocity = Mathf.Lerp(velocity, 0, animationLerpK * Time.deltaTime);
            animator.SetFloat(velocityHash, velocity);

            elapsedCastTime += Time.deltaTime;

            yield return null;
        }

        // Clearing the flag hands movement back to Update.
        isCasting = false;

        yield return null;
    }
}
