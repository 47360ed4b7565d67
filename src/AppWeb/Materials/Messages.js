// The export replaces this list with the exported videos: { category, sectionName, items: [{ f, m, u, t }] }.
const videoLib = [];
