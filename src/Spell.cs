/*
 * Moves a projectile spell. Cast clones a spell prefab under a parent and gives it a speed in the
 * given direction. The clone plays its first effect and stays attached for holdTime, then detaches
 * and flies under gravity. Each frame it raycasts one step ahead: on a hit it moves to the hit
 * point, removes its graphic, plays the impact effect along the surface normal and is destroyed a
 * second later. Otherwise it is destroyed after lifetime seconds of flight.
 */
using System.Collections;
using UnityEngine;

public class Spell : MonoBehaviour
{
    [Header("Parameters")]
    [SerializeField] private float damage;
    [SerializeField] private float speed;
    [SerializeField] private float radius;
    [SerializeField] private float gravity;
    [SerializeField] private float holdTime;
    [SerializeField] private float lifetime;

    [Header("Composition")]
    [SerializeField] private GameObject graphic;
    [SerializeField] private ParticleSystem ps1;
    [SerializeField] private ParticleSystem ps2;

    [SerializeField] private LayerMask layerMask;

    Vector3 velocity;

    public static void Cast(Spell spell, Vector3 position, Vector3 direction, Transform parent)
    {
        var newSpell = Instantiate(spell.gameObject, position, Quaternion.Euler(0f, 0f, 0f), parent);
        newSpell.GetComponent<Spell>().OnCast(direction);
    }

    private void OnCast(Vector3 direction)
    {
        velocity = direction * speed;
        StartCoroutine(OnCastCoroutine());
    }

    private IEnumerator OnCastCoroutine()
    {
        ps1.Play();

        yield return new WaitForSeconds(holdTime);

        transform.parent = null;

        float elapsedTime = 0f;

        while (elapsedTime < lifetime)
        {
            // The ray is exactly this frame's step long, so a collider is found before the spell
            // would pass it.
            if (Physics.Raycast(transform.position, velocity, out RaycastHit hit, (velocity * Time.deltaTime).magnitude, layerMask))
            {
                transform.position = hit.point;

                Destroy(graphic);

                ps2.transform.rotation = Quaternion.LookRotation(hit.normal);
                ps2.Play();

                Destroy(gameObject, 1);

                yield break;
            }

            // Subtracting gravity from y bends the path into an arc; a gravity of 0 gives a
            // straight line.
            velocity.y -= gravity * Time.deltaTime;

            transform.position += velocity * Time.deltaTime;

            // lifetime counts only flight time after holdTime.
            elapsedTime += Time.deltaTime;

            yield return null;
        }

        Destroy(gameObject);

        yield return null;
    }
}
