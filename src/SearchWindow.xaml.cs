using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace RegistryScanner {
    public enum DataType {
        Keys, Values, Data
    }
}
