// Stand-in for the product's own server (not in the first commit): the filters of the public
// directory's list (/profesionales, written by Core's DirectoryPages). Shows them, keeps the
// professionals of the chosen profession and city, and says so when nobody is left.
(() => {
  const filters = document.getElementById("filters");
  const list = document.getElementById("list");
  if (!filters || !list) return;
  const profession = document.getElementById("f-profession");
  const city = document.getElementById("f-city");
  const empty = document.getElementById("empty");

  function apply() {
    let shown = 0;
    for (const item of list.children) {
      const keep = (!profession.value || item.dataset.profession === profession.value)
        && (!city.value || item.dataset.city === city.value);
      item.hidden = !keep;
      if (keep) shown++;
    }
    list.hidden = shown === 0;
    empty.hidden = shown > 0;
  }

  profession.addEventListener("change", apply);
  city.addEventListener("change", apply);
  filters.hidden = false;
  apply();
})();
