// 任务队列客户端：把桌面客户端发来的消息转成页面事件 assistant-task。
(()=>{const bridge=window.chrome&&window.chrome.webview;if(!bridge)return;
 bridge.addEventListener('message',e=>document.dispatchEvent(new CustomEvent('assistant-task',{detail:e.data||{}})));})();
