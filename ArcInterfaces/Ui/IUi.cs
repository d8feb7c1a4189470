/*
 * UI contract to add a LocalConnect and delete one by Guid.
 */
using System;

namespace ArcInterfaces.Ui {
    public interface IUi {
        void AddLocalConnect(LocalConnect connect);
        void DeleteLocalConnect(Guid guid);
    }
}
