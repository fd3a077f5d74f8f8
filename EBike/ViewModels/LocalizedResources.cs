/*
 * CultureChangedMessage carries a new culture, built from a culture name or a CultureInfo.
 * LocalizedResources reads strings by key from a ResourceManager for its current culture. When it
 * receives that message through MessagingCenter, it switches culture and raises PropertyChanged
 * for the indexer so bound texts refresh.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using Xamarin.Forms;
using System;

namespace EBike.ViewModels
{
  public class CultureChangedMessage
  {
    /// <summary>
    /// CultureInfo throws CultureNotFoundException for a name it does not recognise.
    /// </summary>
    public CultureChangedMessage(string lngName) : this(new CultureInfo(lngName))
    {
    }

    public CultureChangedMessage(CultureInfo newCultureInfo)
    {
      NewCultureInfo = newCultureInfo;
    }

    public CultureInfo NewCultureInfo { get; private set; }
  }

  /// <summary>
  /// Localized string source that follows culture change messages.
  /// </summary>
  public class LocalizedResources : INotifyPropertyChanged
  {
    private const string DefaultLanguage = "en";

    private readonly ResourceManager ResourceManager;
    private CultureInfo CurrentCultureInfo;

    public string this[string key]
    {
      get
      {
        try
        {
          // A missing key returns null here, while any thrown exception returns an empty string.
          return ResourceManager.GetString(key, CurrentCultureInfo);
        }
        catch (Exception)
        {
          return "";
        }
      }
    }

    public LocalizedResources(Type resource, CultureInfo cultureInfo)
    {
      CurrentCultureInfo = cultureInfo;

      ResourceManager = new ResourceManager(resource);
      // Only messages published with an object sender type and the same empty message name reach
      // this handler.
      MessagingCenter.Subscribe<object, CultureChangedMessage>(this, string.Empty, OnCultureChanged);
    }

    private void OnCultureChanged(object s, CultureChangedMessage ccm)
    {
      CurrentCultureInfo = ccm.NewCultureInfo;
      // Item is the property name bindings use for an indexer.
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
    }

    public event PropertyChangedEventHandler PropertyChanged;
  }
}
