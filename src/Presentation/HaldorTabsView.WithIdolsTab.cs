/*
 * Builds a column of category tab buttons beside the shop window, copying the sprites, colours,
 * sounds and sizes of the native sell button and the frame around it. Create finds those native
 * pieces. The constructor then builds one framed holder and one button per category under a single
 * root, and lays them out once. UpdateLayout can be run again: it hides disabled categories and
 * spreads the rest evenly, kept on screen. Clicks go to HaldorTabsController.Select, Select
 * recolours the chosen tab, Cycle steps through the enabled tabs, and Dispose removes the whole
 * column.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using HaldorExpansion.Trading;
using HaldorExpansion.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace HaldorExpansion.Presentation { internal sealed class HaldorTabsView : IDisposable { internal StoreGui Gui { get; }
/// <summary>
/// Sizes every per-category array; each array is indexed by the category's int value.
/// </summary>
static readonly int CategoryCount = Enum.GetValues(typeof(ShopCategory)).Length;
/// <summary>
/// Null when the private field can't be found; Create then fails the same way as for a missing
/// button.
/// </summary>
static readonly FieldInfo SellButtonField = AccessTools.Field(typeof(StoreGui), "m_sellButton");
/// <summary>
/// Throws instead of building a partial column when the panel or the sell button is unavailable.
/// </summary>
internal static HaldorTabsView Create(StoreGui gui){var panel=gui.m_rootPanel.transform as RectTransform;var sell=SellButtonField!=null?SellButtonField.GetValue(gui) as Button:null; if(panel==null||sell==null||!(sell.transform is RectTransform))throw new InvalidOperationException("Shop root panel or native sell-button frame is missing."); return new HaldorTabsView(gui,panel,sell);}
/// <summary>
/// corners is a reusable buffer, so layout passes don't allocate.
/// </summary>
readonly RectTransform panel; readonly Canvas canvas; readonly RectTransform rootRect; readonly ColorBlock nativeColors; readonly RectTransform nativeHolderRect; readonly RectTransform nativeSellRect; readonly Vector3[] corners=new Vector3[4];
/// <summary>
/// An icons slot stays null when no sprite was found for that category.
/// </summary>
GameObject root; readonly RectTransform[] holderRects=new RectTransform[CategoryCount]; readonly RectTransform[] buttonRects=new RectTransform[CategoryCount]; readonly Button[] buttons=new Button[CategoryCount]; readonly Image[] icons=new Image[CategoryCount]; GameObject tooltipPrefab; ShopCategory selectedCategory;
const float ScreenMargin = 5f;
/// <summary>
/// The root is built inactive and placed as the panel's first child, so the tabs draw beneath the
/// shop's own contents. The tooltip prefab is resolved before the buttons because CreateButton
/// assigns it. Any failure destroys the half-built root before rethrowing.
/// </summary>
HaldorTabsView(StoreGui gui,RectTransform panel,Button sell){Gui=gui;this.panel=panel;canvas=panel.GetComponentInParent<Canvas>();nativeColors=sell.colors;nativeSellRect=(RectTransform)sell.transform;nativeHolderRect=FindNativeHolder(nativeSellRect,panel);root=new GameObject("valrator_he_haldor_tabs",typeof(RectTransform));root.SetActive(false);rootRect=(RectTransform)root.transform;try{rootRect.SetParent(panel,false);rootRect.SetAsFirstSibling();rootRect.anchorMin=rootRect.anchorMax=new Vector2(0,1);rootRect.pivot=new Vector2(0,1);rootRect.anchoredPosition=Vector2.zero;rootRect.sizeDelta=Vector2.zero;tooltipPrefab=ResolveTooltipPrefab(sell);for(int i=0;i<buttons.Length;i++)CreateHolder(i,sell);root.SetActive(true);UpdateLayout();}catch{Dispose();throw;}}

/// <summary>
/// Accepts the sell button's parent only if it is a separate object with an Image whose only
/// Button, counting inactive ones, is the sell button; anything else throws.
/// </summary>
static RectTransform FindNativeHolder(RectTransform sellRect,RectTransform shopPanel){var holder=sellRect.parent as RectTransform;if(holder==null||holder==shopPanel||holder.GetComponent<Image>()==null)throw new InvalidOperationException("Native SellPanel Image not found.");var buttonsInHolder=holder.GetComponentsInChildren<Button>(true);if(buttonsInHolder.Length!=1||buttonsInHolder[0].transform!=sellRect)throw new InvalidOperationException("Unexpected native SellPanel button hierarchy.");return holder;}
/// <summary>
/// Each holder is a frame anchored to the root's top-left and styled like the native frame. It
/// stays inactive until its button is built inside it.
/// </summary>
void CreateHolder(int index,Button nativeSell){var holder=new GameObject("Holder_"+index,typeof(RectTransform),typeof(Image));holder.SetActive(false);var rect=(RectTransform)holder.transform;rect.SetParent(rootRect,false);rect.anchorMin=rect.anchorMax=new Vector2(0,1);rect.pivot=new Vector2(0,1);holderRects[index]=rect;CopyImage(nativeHolderRect.GetComponent<Image>(),holder.GetComponent<Image>());CreateButton(index,nativeSell,rect);holder.SetActive(true);}

/// <summary>
/// CopyImage clears raycastTarget, so it is turned back on here. The icon is 60 percent of the
/// native button's shorter side, e.g. 24x24 for a 120x40 button, and ignores raycasts so clicks
/// reach the button. Sounds come from the sell button, or else from the buy button.
/// </summary>
void CreateButton(int index,Button nativeSell,RectTransform parent){var category=(ShopCategory)index;var go=new GameObject(category.ToString(),typeof(RectTransform),typeof(Image),typeof(Button));go.SetActive(false); var rect=(RectTransform)go.transform;rect.SetParent(parent,false);buttonRects[index]=rect;var image=go.GetComponent<Image>();CopyImage(nativeSell.GetComponent<Image>(),image);image.raycastTarget=true;var icon=CategoryIcon(category);if(icon!=null){var ig=new GameObject("CategoryIcon",typeof(RectTransform),typeof(Image));var ir=(RectTransform)ig.transform;ir.SetParent(rect,false);ir.anchorMin=ir.anchorMax=new Vector2(.5f,.5f);ir.pivot=new Vector2(.5f,.5f);ir.anchoredPosition=Vector2.zero;float size=Mathf.Min(nativeSellRect.rect.width,nativeSellRect.rect.height)*.6f;ir.sizeDelta=new Vector2(size,size);icons[index]=ig.GetComponent<Image>();icons[index].sprite=icon;icons[index].preserveAspect=true;icons[index].raycastTarget=false;}var button=go.GetComponent<Button>();buttons[index]=button;button.targetGraphic=image;button.colors=nativeColors;button.transition=Selectable.Transition.ColorTint;button.navigation=new Navigation{mode=Navigation.Mode.None};button.onClick.AddListener(()=>HaldorTabsController.Select(category));var source=nativeSell.GetComponent<ButtonSfx>()??Gui.m_buyButton.GetComponent<ButtonSfx>();if(source!=null){var sfx=go.AddComponent<ButtonSfx>();sfx.m_sfxPrefab=source.m_sfxPrefab;sfx.m_sfxPrefabVibrationOnly=source.m_sfxPrefabVibrationOnly;sfx.m_selectSfxPrefab=source.m_selectSfxPrefab;sfx.m_selectSfxPrefabVibrationOnly=source.m_selectSfxPrefabVibrationOnly;sfx.m_enterSfxPrefab=source.m_enterSfxPrefab;sfx.m_enterSfxPrefabVibrationOnly=source.m_enterSfxPrefabVibrationOnly;}var tooltip=go.AddComponent<UITooltip>();tooltip.m_tooltipPrefab=tooltipPrefab;tooltip.m_topic="";tooltip.m_text=UiTextIds.ShopCategoryKey(category);go.SetActive(true);}
/// <summary>
/// Stretches the label over its parent with 4 by 2 units of padding; auto-sizing lets the text
/// shrink to 10 at least and grow to the source size, or 18, at most.
/// </summary>
static TMP_Text CreateText(Transform parent,TMP_Text source,string name){var go=new GameObject(name,typeof(RectTransform));go.SetActive(false);var text=go.AddComponent<TextMeshProUGUI>();var rect=(RectTransform)go.transform;rect.SetParent(parent,false);rect.anchorMin=Vector2.zero;rect.anchorMax=Vector2.one;rect.offsetMin=new Vector2(4,2);rect.offsetMax=new Vector2(-4,-2);if(source!=null){text.font=source.font;text.fontSharedMaterial=source.fontSharedMaterial;text.fontSize=source.fontSize;}else text.fontSize=18;text.color=Color.white;text.alignment=TextAlignmentOptions.Center;text.enableAutoSizing=true;text.fontSizeMin=10;text.fontSizeMax=source!=null?source.fontSize:18;text.raycastTarget=false; go.SetActive(true);return text;}

/// <summary>
/// Reuses the first tooltip prefab found in the shop GUI or in its list element template, inactive
/// ones included. Only when both fail does it build a 240 by 48 fallback under the root, which is
/// destroyed along with the column.
/// </summary>
GameObject ResolveTooltipPrefab(Button nativeSell){foreach(var tooltip in Gui.GetComponentsInChildren<UITooltip>(true))if(tooltip.m_tooltipPrefab!=null)return tooltip.m_tooltipPrefab;if(Gui.m_listElement!=null)foreach(var tooltip in Gui.m_listElement.GetComponentsInChildren<UITooltip>(true))if(tooltip.m_tooltipPrefab!=null)return tooltip.m_tooltipPrefab;var prefab=new GameObject("CategoryTooltip",typeof(RectTransform));prefab.SetActive(false);prefab.transform.SetParent(rootRect,false);var popup=new GameObject("Popup",typeof(RectTransform),typeof(Image));var rect=(RectTransform)popup.transform;rect.SetParent(prefab.transform,false);rect.pivot=new Vector2(0,1);rect.sizeDelta=new Vector2(240,48);CopyImage(nativeHolderRect.GetComponent<Image>(),popup.GetComponent<Image>());var nameText=Gui.m_listElement!=null?Gui.m_listElement.transform.Find("name"):null;var source=nameText!=null?nameText.GetComponent<TMP_Text>():null;CreateText(rect,source??nativeSell.GetComponentInChildren<TMP_Text>(true),"Text");return prefab;}
/// <summary>
/// Always leaves the target ignoring raycasts; callers that need clicks must turn them back on.
/// </summary>
static void CopyImage(Image source,Image target){target.sprite=source.sprite;target.type=source.type;target.color=source.color;target.material=source.material;target.preserveAspect=source.preserveAspect;target.pixelsPerUnitMultiplier=source.pixelsPerUnitMultiplier;target.fillCenter=source.fillCenter;target.fillMethod=source.fillMethod;target.fillOrigin=source.fillOrigin;target.fillAmount=source.fillAmount;target.fillClockwise=source.fillClockwise;target.useSpriteMesh=source.useSpriteMesh;target.raycastTarget=false;}
/// <summary>
/// Item icons need ObjectDB. Without it, or without the prefab, the embedded shop_&lt;name&gt;.png
/// is used: Wood and Metals share shop_resources.png, and All, having no item key, always uses
/// shop_all.png.
/// </summary>
static Sprite CategoryIcon(ShopCategory category){string key=null;switch(category){case ShopCategory.Equipment:return EmbeddedIconLoader.LoadUiIcon("brisingamen.png");case ShopCategory.Wood:key="Wood";break;case ShopCategory.Metals:key="CopperOre";break;case ShopCategory.Resources:key="Sap";break;case ShopCategory.Idols:key="valrator_he_adamantine_idol";break;case ShopCategory.Other:key="Ruby";break;}if(key!=null&&ObjectDB.instance!=null){var item=ObjectDB.instance.GetItemPrefab(key)?.GetComponent<ItemDrop>();var shared=item?.m_itemData?.m_shared;if(shared?.m_icons!=null&&shared.m_icons.Length>0&&shared.m_icons[0]!=null)return shared.m_icons[0];}var stem=category==ShopCategory.Wood||category==ShopCategory.Metals?"resources":category.ToString().ToLowerInvariant();return EmbeddedIconLoader.LoadUiIcon("shop_"+stem+".png");}
/// <summary>
/// World corner 0 is bottom-left and corner 2 is top-right. The column top sits above the panel top
/// by however far the native frame or button drops below the panel bottom. It is then lowered to
/// stay ScreenMargin under the screen top and shifted sideways to fit the screen width. Enabled
/// tabs split the height from there down to the sell row's top: a top of 300, a row top of -240 and
/// six tabs give a step of 90 and holder tops at 300, 210, 120, less the sell button's overhang
/// above its frame. Unchanged values are not rewritten.
/// </summary>
internal void UpdateLayout() { if(panel==null||rootRect==null||nativeHolderRect==null||nativeSellRect==null)return; nativeHolderRect.GetWorldCorners(corners); var bottomLeft=panel.InverseTransformPoint(corners[0]); var topRight=panel.InverseTransformPoint(corners[2]); float left=bottomLeft.x, top=topRight.y, bottom=bottomLeft.y, width=topRight.x-left, height=top-bottom; if(width<=1||height<=1)return; nativeSellRect.GetWorldCorners(corners); float @@A=panel.InverseTransformPoint(corners[0]).y; float sellTop=panel.InverseTransformPoint(corners[2]).y; float sellRowTop=Mathf.Max(top,sellTop); float sellRowHeight=sellRowTop-top; float belowShop=Mathf.Max(0,panel.rect.yMin-Mathf.Min(bottom,@@A)); float columnTop=panel.rect.yMax+belowShop; int visibleCount=0; for(int i=0;i<holderRects.Length;i++){bool enabled=TradingUiConfiguration.IsCategoryEnabled((ShopCategory)i);holderRects[i].gameObject.SetActive(enabled);if(enabled)visibleCount++;} var uiCamera=canvas!=null&&canvas.renderMode!=RenderMode.ScreenSpaceOverlay?canvas.worldCamera:null; var nativeScreenTopLeft=RectTransformUtility.WorldToScreenPoint(uiCamera,panel.TransformPoint(new Vector3(left,columnTop,0))); var nativeScreenBottomRight=RectTransformUtility.WorldToScreenPoint(uiCamera,panel.TransformPoint(new Vector3(left+width,columnTop-height,0))); float screenVerticalScale=Mathf.Max(1,Mathf.Abs(nativeScreenTopLeft.y-nativeScreenBottomRight.y))/height; float screenHorizontalScale=Mathf.Max(1,Mathf.Abs(nativeScreenBottomRight.x-nativeScreenTopLeft.x))/width; float visibleTop=columnTop-Mathf.Max(0,nativeScreenTopLeft.y-(Screen.height-ScreenMargin))/screenVerticalScale; float step=HaldorTabsLayout.CalculateStep(visibleCount,visibleTop-sellRowTop); float screenWidth=width*screenHorizontalScale; float horizontalAdjust=0; if(nativeScreenTopLeft.x+horizontalAdjust<ScreenMargin)horizontalAdjust=ScreenMargin-nativeScreenTopLeft.x; if(nativeScreenTopLeft.x+horizontalAdjust+screenWidth>Screen.width-ScreenMargin)horizontalAdjust-=(nativeScreenTopLeft.x+horizontalAdjust+screenWidth)-(Screen.width-ScreenMargin); left+=horizontalAdjust/screenHorizontalScale; if(!root.activeSelf)root.SetActive(true); var nativeSize=nativeHolderRect.rect.size; var nativeButtonSize=nativeSellRect.rect.size; var holderOrigin=new Vector2(left-panel.rect.xMin,visibleTop-sellRowHeight-panel.rect.yMax); var holderScale=new Vector3(width/nativeSize.x,height/nativeSize.y,1); var buttonAnchorMin=nativeSellRect.anchorMin; var buttonAnchorMax=nativeSellRect.anchorMax; var buttonPivot=nativeSellRect.pivot; var buttonPosition=nativeSellRect.anchoredPosition; int visibleIndex=0; foreach(var category in HaldorTabsLayout.CategoryOrder){int index=(int)category;if(!TradingUiConfiguration.IsCategoryEnabled(category))continue;var holder=holderRects[index];var holderPosition=new Vector2(holderOrigin.x,holderOrigin.y-visibleIndex*step);visibleIndex++;if(holder.anchoredPosition!=holderPosition)holder.anchoredPosition=holderPosition;if(holder.sizeDelta!=nativeSize)holder.sizeDelta=nativeSize;if(holder.localScale!=holderScale)holder.localScale=holderScale;var button=buttonRects[index];button.anchorMin=buttonAnchorMin;button.anchorMax=buttonAnchorMax;button.pivot=buttonPivot;if(button.anchoredPosition!=buttonPosition)button.anchoredPosition=buttonPosition;if(button.sizeDelta!=nativeButtonSize)button.sizeDelta=nativeButtonSize;}}
/// <summary>
/// Clicks the next enabled tab in CategoryOrder, wrapping around, so it takes the same path as a
/// mouse click. Adding the length keeps the index non-negative for direction -1; e.g. from Other
/// with direction 1 the next candidate is All. With nothing enabled it does nothing.
/// </summary>
internal void Cycle(ShopCategory current,int direction){var order=HaldorTabsLayout.CategoryOrder;int index=Array.IndexOf(order,current);for(int i=0;i<order.Length;i++){index=(index+direction+order.Length)%order.Length;var category=order[index];if(!TradingUiConfiguration.IsCategoryEnabled(category))continue;buttons[(int)category].onClick.Invoke();return;}}
/// <summary>
/// Changes tints only: gold for the chosen tab and a pale gold icon, native colours and white icons
/// for the rest. It raises no click and does not touch the layout.
/// </summary>
internal void Select(ShopCategory category){selectedCategory=category;for(int i=0;i<buttons.Length;i++){bool selected=i==(int)selectedCategory;var colors=nativeColors;if(selected){colors.normalColor=new Color(1,.77f,.31f,1);colors.highlightedColor=new Color(1,.88f,.5f,1);colors.selectedColor=colors.normalColor;}buttons[i].colors=colors;var iconColor=selected?new Color(1,.88f,.51f,1):Color.white;if(icons[i]!=null)icons[i].color=iconColor;}}
/// <summary>
/// Deactivating first hides the column at once, since Destroy waits for the end of the frame; all
/// tabs and any fallback tooltip are children of the root.
/// </summary>
public void Dispose(){if(root!=null){root.SetActive(false);UnityEngine.Object.Destroy(root);}}}}
