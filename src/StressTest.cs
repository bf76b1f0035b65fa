/*
 * Measures how frame rate holds up as objects pile up. It spawns initialObjectCount copies of a
 * prefab at random spots, then every 10 seconds until testDuration adds objectsToAdd more. After
 * each step it shows the average FPS since start and the number of active GameObjects in the UI
 * and the log. Update counts frames and time, and the coroutine divides them.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
public class StressTest : MonoBehaviour
{
    public GameObject objectPrefab;
    public int initialObjectCount = 10;
    public int objectsToAdd = 5;
    public float testDuration = 60f;

    public TMP_Text fpsText; // Ссылка на UI элемент
    public TMP_Text objectCountText; // Ссылка на UI элемент

    private float elapsedTime = 0f; // Пройденное время
    private int totalFrames = 0; // Общее количество кадров
    private float totalTime = 0f; // Общее время

    void Start()
    {
        // Спавним начальное количество объектов
        for (int i = 0; i < initialObjectCount; i++)
        {
            Instantiate(objectPrefab, RandomPosition(), Quaternion.identity);
        }

        StartCoroutine(RunStressTest());
    }

    void Update()
    {
        totalFrames++;
        totalTime += Time.deltaTime;
    }

    IEnumerator RunStressTest()
    {
        // With the defaults of 60 s and 10 s steps, there are 6 reports and 30 objects are added
        // to the first 10.
        while (elapsedTime < testDuration)
        {
            yield return new WaitForSeconds(10f);
            elapsedTime += 10f;

            // Добавляем объекты
            AddObjects(objectsToAdd);

            // Рассчитываем средний FPS и количество объектов
            float averageFPS = totalFrames / totalTime;
            // Counts every active GameObject, including children and objects not spawned here.
            int objectsInScene = FindObjectsOfType<GameObject>().Length;

            // Отображаем данные после добавления
            fpsText.text = $"Средний FPS: {averageFPS:F2}";
            objectCountText.text = $"Объектов на сцене: {objectsInScene}";

            // Логируем данные в консоль для сравнения
            Debug.Log($"Средний FPS после добавления объектов: {averageFPS:F2}, Объектов на сцене: {objectsInScene}");
        }

        Debug.Log("Тест завершен.");
    }

    void AddObjects(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Instantiate(objectPrefab, RandomPosition(), Quaternion.identity);
        }
    }

    Vector3 RandomPosition()
    {
        // Positions are spread over a 20×20 square at y = 0.
        return new Vector3(Random.Range(-10f, 10f), 0f, Random.Range(-10f, 10f));
    }
}
