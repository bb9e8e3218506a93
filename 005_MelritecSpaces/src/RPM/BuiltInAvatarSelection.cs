/*
 * Builds a paged grid of built-in avatar thumbnails and tracks which one is highlighted.
 * SetupBuiltInAvatarPages runs the steps in order: it splits the list into pages, creates the page
 * and thumbnail objects, shows the page that holds the local player's current avatar, and then
 * wires the previous/next buttons. The page data, the page objects and the thumbnail lists are
 * parallel and share the same page index. Each thumbnail is identified only by its GameObject
 * name. Clicking one only passes its id to the caller's callback, and the highlight changes when
 * SelectBuiltInAvatar is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces.RPM
{
    public class BuiltInAvatarSelection : MonoBehaviour
    {
        [SerializeField] private int maxThumbnailsPerPage = 12;

	    [SerializeField] private Transform pageContainer;
	    [SerializeField] private GameObject pageTemplate;
        [SerializeField] private GameObject thumbnailPrefab;

        [SerializeField] private Button prevPageButton;
	    [SerializeField] private Button nextPageButton;
	    [SerializeField] private TMP_Text pageCounter;

        /// <summary>
        /// Each inner list holds at most maxThumbnailsPerPage avatars.
        /// </summary>
        private List<List<BuiltInAvatar>> avatarPagesData = new List<List<BuiltInAvatar>>();

	    /// <summary>
	    /// pages[i] and thumbnailButtons[i] describe the same page as avatarPagesData[i].
	    /// </summary>
	    private List<GameObject> pages = new List<GameObject>();
	    private List<List<GameObject>> thumbnailButtons = new List<List<GameObject>>();
	    /// <summary>
	    /// This is the index of the visible page, used by the arrow buttons and the counter.
	    /// </summary>
	    private int currentPage = 0;

        private AvatarThumbnailBehaviour selectedThumbnail;
	
	    /// <summary>
	    /// The page buttons come last because SetupPageButtons reads pages.Count and the
	    /// currentPage that the jump step has set.
	    /// </summary>
	    public void SetupBuiltInAvatarPages(List<BuiltInAvatar> bAvatars, Action<string> avatarSelectionCallback) 
	    {
            SplitIntoPages(bAvatars);
            SetupPages(avatarSelectionCallback);
            JumpToSelectedBuiltInAvatar(Utils.Singleton<LocalPlayer>.Instance.LocalAvatarIdentifier);
            SetupPageButtons();
	    }
	    private void SplitIntoPages(List<BuiltInAvatar> bAvatars)
        {
            avatarPagesData = new List<List<BuiltInAvatar>>();

            int index = 0;
            while (index < bAvatars.Count)
            {
                // With 25 avatars and 12 per page, this makes ranges of 12, 12 and 1, where the
                // last count is min(12, 25 - 24). An empty list makes no pages.
                var newPage = bAvatars.GetRange(index, Mathf.Min(maxThumbnailsPerPage, bAvatars.Count - index));
                avatarPagesData.Add(newPage);
                index += maxThumbnailsPerPage;
            }
        }
        private void SetupPages(Action<string> avatarSelectionCallback) 
        {
            for (int i = 0; i < avatarPagesData.Count; i++)
            {
                var page = Instantiate(pageTemplate, pageContainer);
	            pages.Add(page);

                thumbnailButtons.Add(new List<GameObject>());

	            foreach(var data in avatarPagesData[i])
		        {
                    var thumbnailButton = Instantiate(thumbnailPrefab, page.transform);
		            // The object is named after the thumbnail asset, which is the avatar id the
		            // lookups below compare with.
		            thumbnailButton.name = data.thumbnail.name;
                    thumbnailButton.GetComponent<AvatarThumbnailBehaviour>().AssignThumbnail(data.thumbnail);
		            thumbnailButtons[i].Add(thumbnailButton);

		            string id = data.thumbnail.name;
		            // The id is copied into a local on each pass, so each listener reports its own
		            // avatar.
		            thumbnailButton.GetComponent<Button>().onClick.AddListener(() => 
			        {
				        avatarSelectionCallback.Invoke(id);
			        });
		        }
            }
        }
	    /// <summary>
	    /// If no thumbnail matches, only page 0 is shown and currentPage stays as it is. Otherwise
	    /// the matching thumbnail is highlighted and becomes the current page.
	    /// </summary>
	    private void JumpToSelectedBuiltInAvatar(string avatarID) 
	    {
	  	    // Compares object names with the avatar id (SetupPages names each thumbnail by id).
	  	    var temp = thumbnailButtons.SelectMany(x => x).ToList().Find(y => y.name == avatarID);
		    if(temp == null) 
		    {
		  	    ChangePage(0);
			    return;
		    }
		  
		    bool isSet = false;
		    for(int i = 0; i < pages.Count; i++) 
		    {
		  	    if(isSet) {
				    pages[i].SetActive(false);
				    continue;
			    }
			
			    foreach(var t in thumbnailButtons[i]) {
				    if(t.name == avatarID) {
					    selectedThumbnail = t.GetComponent<AvatarThumbnailBehaviour>();
					    selectedThumbnail.Select(true);
					    currentPage = i;
					    isSet = true;
					    break;
				    }	
			    }
			    // Pages before the match get false, the matching page gets true, and every later
			    // page is hidden by the isSet branch above. For a match on page 1 of 3, the result
			    // is hidden, shown, hidden.
			    pages[i].SetActive(isSet);
		    }
	    }
	    private void SetupPageButtons()
        {
            // With one page or none, the arrows and the counter are hidden and no listeners are
            // added.
            if (pages.Count > 1)
            {
                prevPageButton.onClick.AddListener(() =>
                {
                    ChangePage(false);
                });
                nextPageButton.onClick.AddListener(() =>
                {
                    ChangePage(true);
                });
                SetPageCounter();
            }
            else
            {
                prevPageButton.gameObject.SetActive(false);
                nextPageButton.gameObject.SetActive(false);
                pageCounter.gameObject.SetActive(false);
            }
        }
        private void SetPageCounter()
        {
            // A zero-based index is shown one-based, so page 0 of 3 reads "1/3".
            pageCounter.text = $"{currentPage+1}/{pages.Count}";
        }

        /// <summary>
        /// Does nothing if the avatar is already highlighted. Otherwise it clears the old highlight
        /// and then highlights the first thumbnail with that name. If none matches, nothing stays
        /// highlighted. The visible page is not changed.
        /// </summary>
        public void SelectBuiltInAvatar(string avatarID)
        {
            if (selectedThumbnail != null)
            {
                if (selectedThumbnail.name == avatarID) return;
                selectedThumbnail.Select(false);
                selectedThumbnail = null;
            }

            foreach(var pageThumbnails in thumbnailButtons)
            {
                foreach(var t in pageThumbnails)
                {
                    if (t.name == avatarID)
                    {
                        selectedThumbnail = t.GetComponent<AvatarThumbnailBehaviour>();
                        break;
                    }
                }
                if (selectedThumbnail != null) break;
            }

            if (selectedThumbnail != null)
            {
                selectedThumbnail.Select(true);
            }
        }

        /// <summary>
        /// Wraps at both ends: with 3 pages, going forward from page 2 gives 0, and going back from
        /// 0 gives 2.
        /// </summary>
        private void ChangePage(bool forward)
        {
            if (forward)
            {
                currentPage++;
                if (currentPage >= pages.Count)
                {
                    currentPage = 0;
                }
            }
            else
            {
                currentPage--;
                if (currentPage < 0)
                {
                    currentPage = pages.Count - 1;
                }
            }
            SetPageCounter();

            for (int i = 0; i < pages.Count; i++)
            {
                pages[i].SetActive(currentPage == i);
            }
        }
        /// <summary>
        /// Shows only the given page and leaves currentPage and the counter text unchanged.
        /// </summary>
        private void ChangePage(int page)
        {
            for (int i = 0; i < pages.Count; i++)
            {
                pages[i].SetActive(i == page);
            }
        }
    }

}
