// Stand-in for the list view asset Xyz.AnzFactory.UI.ANZListView, not its code: with only what
// DroneEventController calls. Rows are its children row0, row1, ..., each with a Button that taps it.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Xyz.AnzFactory.UI {
    public class ANZListView : MonoBehaviour {
        public interface IDataSource {
            int NumOfItems();
            float HeightItem();
            GameObject ListViewItem(int index, GameObject item);
        }

        public interface IActionDelegate {
            void TapListItem(int index, GameObject listItem);
        }

        public IDataSource DataSource { get; set; }
        public IActionDelegate ActionDelegate { get; set; }

        private readonly List<GameObject> rows = new List<GameObject>();

        public void ReloadData(Action onComplete) {
            int count = DataSource.NumOfItems();
            for (int index = 0; index < count; index++) {
                var row = DataSource.ListViewItem(index, index < rows.Count ? rows[index] : null);
                if (index < rows.Count) {
                    rows[index] = row;
                } else {
                    rows.Add(row);
                }
                row.name = "row" + index;
                row.transform.parent = transform;
                row.transform.localPosition = new Vector3(0, -DataSource.HeightItem() * index, 0);
                if (row.GetComponent<Button>() == null) {
                    int tapped = index;
                    row.AddComponent<Button>().onClick.AddListener(() => ActionDelegate.TapListItem(tapped, row));
                }
            }
            while (rows.Count > count) {
                Destroy(rows[count]);
                rows.RemoveAt(count);
            }
            onComplete();
        }
    }
}
