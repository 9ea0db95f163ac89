// Functions the pages call through IJSRuntime.

function downloadJson(content, fileName) {
    const link = document.createElement('a');
    link.href = URL.createObjectURL(new Blob([content], { type: 'application/json' }));
    link.download = fileName;
    link.click();
    URL.revokeObjectURL(link.href);
}

function triggerFileInput() {
    document.getElementById('fileInput').click();
}

// The results page scrolls from one h6 heading to the next, and back to the first after the last.
let scrollTimer = null;

function scrollToH6Elements() {
    cancelScrolling();
    let index = 0;
    scrollTimer = setInterval(() => {
        const headings = document.querySelectorAll('h6');
        if (headings.length > 0) {
            headings[index % headings.length].scrollIntoView({ behavior: 'smooth', block: 'start' });
            index = (index + 1) % headings.length;
        }
    }, 5000);
}

function cancelScrolling() {
    clearInterval(scrollTimer);
    scrollTimer = null;
}

function generatePDF(elementId) {
    html2pdf().from(document.getElementById(elementId)).save(elementId + '.pdf');
}
